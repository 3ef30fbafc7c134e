# The gateway's SSH leg for the PAM tests: a second OpenSSH server (host key of openssh.sh) with the
# ticket user the gateway hands out ("braromex-ticket"), whose password is the ticket. The server
# runs in its own mount namespace over a private copy of /etc whose shadow file holds the ticket, so
# runs going at the same time on this machine (each setting passwords) don't change its ticket.
# Exports TM_TEST_PAM_SSH_PORT, TM_TEST_PAM_TICKET and TM_TEST_PAM_SSH_HOSTKEY (SHA256:<base64>).
export TM_TEST_PAM_SSH_PORT TM_TEST_PAM_TICKET TM_TEST_PAM_SSH_HOSTKEY
TM_TEST_PAM_TICKET=$(head -c 18 /dev/urandom | base64 | tr '+/' '-_')
id braromex-ticket >/dev/null 2>&1 || useradd -m -s /bin/bash braromex-ticket
pam_etc="$TM_TEST_RUN/pam-etc"
cp -a /etc "$pam_etc"
sed -i "s|^braromex-ticket:[^:]*:|braromex-ticket:$(openssl passwd -6 -stdin <<<"$TM_TEST_PAM_TICKET"):|" "$pam_etc/shadow"
TM_TEST_PAM_SSH_PORT=$(free_port)
unshare -m sh -c "mount --bind '$pam_etc' /etc && exec /usr/sbin/sshd -f /dev/null \
  -h '$TM_TEST_RUN/ssh/host' -p $TM_TEST_PAM_SSH_PORT -o ListenAddress=127.0.0.1 \
  -o PasswordAuthentication=yes -o KbdInteractiveAuthentication=yes -o UsePAM=yes \
  -o PidFile='$TM_TEST_RUN/pam-sshd.pid'"
wait_port "$TM_TEST_PAM_SSH_PORT"
STOPS+=("kill \$(cat '$TM_TEST_RUN/pam-sshd.pid')")
TM_TEST_PAM_SSH_HOSTKEY=$(ssh-keygen -lf "$TM_TEST_RUN/ssh/host.pub" | awk '{print $2}')
