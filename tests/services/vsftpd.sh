# vsftpd from Debian on a free loopback port, taking plain FTP and explicit FTPS (AUTH TLS) with a
# throw-away self-signed certificate. Exports TM_TEST_FTP_PORT, TM_TEST_FTP_USER,
# TM_TEST_FTP_PASSWORD and TM_TEST_FTP_CERT (the server's certificate, PEM).
need_packages vsftpd openssl
ftp_dir="$TM_TEST_RUN/vsftpd"
mkdir -p "$ftp_dir" /var/run/vsftpd/empty
export TM_TEST_FTP_USER=tmftp TM_TEST_FTP_PASSWORD=tm-ftp-pw
id "$TM_TEST_FTP_USER" >/dev/null 2>&1 || useradd -m -s /bin/bash "$TM_TEST_FTP_USER"
echo "$TM_TEST_FTP_USER:$TM_TEST_FTP_PASSWORD" | chpasswd
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 \
  -keyout "$ftp_dir/key.pem" -out "$ftp_dir/cert.pem" >/dev/null 2>&1
export TM_TEST_FTP_CERT="$ftp_dir/cert.pem"
export TM_TEST_FTP_PORT
TM_TEST_FTP_PORT=$(free_port)
pasv=$(free_port)
cat > "$ftp_dir/vsftpd.conf" <<CONF
listen=YES
listen_address=127.0.0.1
listen_port=$TM_TEST_FTP_PORT
background=NO
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=$pasv
pasv_max_port=$((pasv + 20))
pam_service_name=vsftpd
secure_chroot_dir=/var/run/vsftpd/empty
seccomp_sandbox=NO
ssl_enable=YES
allow_anon_ssl=NO
force_local_data_ssl=NO
force_local_logins_ssl=NO
require_ssl_reuse=NO
ssl_ciphers=HIGH
rsa_cert_file=$ftp_dir/cert.pem
rsa_private_key_file=$ftp_dir/key.pem
xferlog_enable=NO
CONF
/usr/sbin/vsftpd "$ftp_dir/vsftpd.conf" > "$ftp_dir/vsftpd.log" 2>&1 &
STOPS+=("kill $!")
wait_port "$TM_TEST_FTP_PORT"
