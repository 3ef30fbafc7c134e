# The gateway's SSH leg for the PAM tests: the OpenSSH server of openssh.sh with the ticket user the
# gateway hands out ("braromex-ticket"), whose password is the ticket. Exports TM_TEST_PAM_TICKET
# and TM_TEST_PAM_SSH_HOSTKEY (the server's host key as SHA256:<base64>).
export TM_TEST_PAM_TICKET TM_TEST_PAM_SSH_HOSTKEY
TM_TEST_PAM_TICKET=$(head -c 18 /dev/urandom | base64 | tr '+/' '-_')
id braromex-ticket >/dev/null 2>&1 || useradd -m -s /bin/bash braromex-ticket
echo "braromex-ticket:$TM_TEST_PAM_TICKET" | chpasswd
TM_TEST_PAM_SSH_HOSTKEY=$(ssh-keygen -lf "$TM_TEST_RUN/ssh/host.pub" | awk '{print $2}')
