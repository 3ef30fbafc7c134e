# Telnet daemon from Debian (inetutils-telnetd under openbsd-inetd) on a free loopback port, with a
# test user /bin/login lets in. Exports TM_TEST_TELNET_PORT, TM_TEST_TELNET_USER and
# TM_TEST_TELNET_PASSWORD.
need_packages inetutils-telnetd openbsd-inetd
telnet_dir="$TM_TEST_RUN/telnet"
mkdir -p "$telnet_dir"
export TM_TEST_TELNET_USER=tmtelnet TM_TEST_TELNET_PASSWORD=tm-telnet-pw
id "$TM_TEST_TELNET_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$TM_TEST_TELNET_USER"
echo "$TM_TEST_TELNET_USER:$TM_TEST_TELNET_PASSWORD" | chpasswd
export TM_TEST_TELNET_PORT
TM_TEST_TELNET_PORT=$(free_port)
echo "127.0.0.1:$TM_TEST_TELNET_PORT stream tcp nowait root /usr/sbin/telnetd telnetd" > "$telnet_dir/inetd.conf"
/usr/sbin/inetd -d "$telnet_dir/inetd.conf" > "$telnet_dir/inetd.log" 2>&1 &
STOPS+=("kill $!")
wait_port "$TM_TEST_TELNET_PORT"
