# OpenSSH server from Debian on a free loopback port, with a throw-away host key and a test user.
# Exports TM_TEST_SSH_PORT, TM_TEST_SSH_USER, TM_TEST_SSH_PASSWORD and TM_TEST_SSH_KEY (the user's
# unencrypted ed25519 private key in OpenSSH format, already in its authorized_keys).
need_packages openssh-server openssh-client
ssh_dir="$TM_TEST_RUN/ssh"
mkdir -p "$ssh_dir" /run/sshd
export TM_TEST_SSH_USER=tmtest TM_TEST_SSH_PASSWORD=tm-test-pw
id "$TM_TEST_SSH_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$TM_TEST_SSH_USER"
echo "$TM_TEST_SSH_USER:$TM_TEST_SSH_PASSWORD" | chpasswd
ssh_home=$(getent passwd "$TM_TEST_SSH_USER" | cut -d: -f6)
mkdir -p "$ssh_home/.ssh"
rm -f "$ssh_dir/host" "$ssh_dir/user"
ssh-keygen -q -t ed25519 -N '' -f "$ssh_dir/host"
ssh-keygen -q -t ed25519 -N '' -f "$ssh_dir/user"
# Runs from other worktrees share this user: each run's key goes in a file of its own, which this
# run's server reads beside the usual authorized_keys (where a key install writes).
ssh_keys=".ssh/authorized_keys.${TM_TEST_RUN##*.}"
touch "$ssh_home/.ssh/authorized_keys"
cp "$ssh_dir/user.pub" "$ssh_home/$ssh_keys"
chown -R "$TM_TEST_SSH_USER:" "$ssh_home/.ssh" && chmod 700 "$ssh_home/.ssh" && chmod 600 "$ssh_home/.ssh/authorized_keys" "$ssh_home/$ssh_keys"
chmod 600 "$ssh_dir/user"
export TM_TEST_SSH_KEY="$ssh_dir/user"
export TM_TEST_SSH_PORT
TM_TEST_SSH_PORT=$(free_port)
/usr/sbin/sshd -f /dev/null -h "$ssh_dir/host" -p "$TM_TEST_SSH_PORT" -o ListenAddress=127.0.0.1 \
  -o PasswordAuthentication=yes -o KbdInteractiveAuthentication=yes -o UsePAM=yes \
  -o AllowTcpForwarding=yes -o "AuthorizedKeysFile .ssh/authorized_keys $ssh_keys" -o PidFile="$ssh_dir/sshd.pid" -o "Subsystem sftp internal-sftp"
wait_port "$TM_TEST_SSH_PORT"
STOPS+=("kill \$(cat '$ssh_dir/sshd.pid')" "rm -f '$ssh_home/$ssh_keys'")
