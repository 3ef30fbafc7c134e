# The gateway's SSH leg for the PAM tests: the OpenSSH server of openssh.sh with the ticket user the
# gateway hands out ("braromex-ticket"), whose password is the ticket. Exports TM_TEST_PAM_TICKET
# and TM_TEST_PAM_SSH_HOSTKEY (the server's host key as SHA256:<base64>). The ticket is kept in
# /var/lib/tm-tests, so runs going at the same time on this machine set the same password.
export TM_TEST_PAM_TICKET TM_TEST_PAM_SSH_HOSTKEY
pam_ticket_file=/var/lib/tm-tests/pam-ticket
mkdir -p "$(dirname "$pam_ticket_file")"
if [ ! -s "$pam_ticket_file" ]; then
  (umask 077; head -c 18 /dev/urandom | base64 | tr '+/' '-_' >"$pam_ticket_file.$$")
  mv -n "$pam_ticket_file.$$" "$pam_ticket_file"
  rm -f "$pam_ticket_file.$$"
fi
TM_TEST_PAM_TICKET=$(cat "$pam_ticket_file")
id braromex-ticket >/dev/null 2>&1 || useradd -m -s /bin/bash braromex-ticket
echo "braromex-ticket:$TM_TEST_PAM_TICKET" | chpasswd
TM_TEST_PAM_SSH_HOSTKEY=$(ssh-keygen -lf "$TM_TEST_RUN/ssh/host.pub" | awk '{print $2}')
