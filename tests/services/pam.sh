# The gateway's SSH leg for the PAM tests: a second OpenSSH server (host key of openssh.sh) with the
# ticket user the gateway hands out ("braromex-ticket"), whose password is a ticket the gateway issued.
# The gateway stand-in writes each running ticket into TM_TEST_PAM_TICKETS as a file named by the
# SHA-256 of its text; the server's PAM stack takes a password only while that file is there. The
# server runs in its own mount namespace over a private copy of /etc whose pam.d/sshd asks so.
# Exports TM_TEST_PAM_SSH_PORT, TM_TEST_PAM_TICKETS and TM_TEST_PAM_SSH_HOSTKEY (SHA256:<base64>).
export TM_TEST_PAM_SSH_PORT TM_TEST_PAM_TICKETS TM_TEST_PAM_SSH_HOSTKEY
TM_TEST_PAM_TICKETS="$TM_TEST_RUN/pam-tickets"
mkdir -p "$TM_TEST_PAM_TICKETS"
id braromex-ticket >/dev/null 2>&1 || useradd -m -s /bin/bash braromex-ticket
# pam_exec hands the password on stdin, ended by a NUL byte.
cat >"$TM_TEST_RUN/pam-ticket" <<CHECK
#!/bin/sh
[ "\$PAM_USER" = braromex-ticket ] || exit 1
ticket=\$(tr -d '\\000')
[ -e "$TM_TEST_PAM_TICKETS/\$(printf %s "\$ticket" | sha256sum | cut -d' ' -f1)" ]
CHECK
chmod 755 "$TM_TEST_RUN/pam-ticket"
pam_etc="$TM_TEST_RUN/pam-etc"
cp -a /etc "$pam_etc"
sed -i "s|^@include common-auth|auth required pam_exec.so quiet expose_authtok $TM_TEST_RUN/pam-ticket|" "$pam_etc/pam.d/sshd"
TM_TEST_PAM_SSH_PORT=$(free_port)
unshare -m sh -c "mount --bind '$pam_etc' /etc && exec /usr/sbin/sshd -f /dev/null \
  -h '$TM_TEST_RUN/ssh/host' -p $TM_TEST_PAM_SSH_PORT -o ListenAddress=127.0.0.1 \
  -o PasswordAuthentication=yes -o KbdInteractiveAuthentication=yes -o UsePAM=yes \
  -o PidFile='$TM_TEST_RUN/pam-sshd.pid'"
wait_port "$TM_TEST_PAM_SSH_PORT"
STOPS+=("kill \$(cat '$TM_TEST_RUN/pam-sshd.pid')")
TM_TEST_PAM_SSH_HOSTKEY=$(ssh-keygen -lf "$TM_TEST_RUN/ssh/host.pub" | awk '{print $2}')
