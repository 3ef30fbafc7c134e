# TigerVNC server (Xtigervnc from Debian) on a free loopback port, with a throw-away VNC password.
# Exports TM_TEST_VNC_PORT and TM_TEST_VNC_PASSWORD (security types VncAuth and None are both offered).
need_packages tigervnc-standalone-server tigervnc-tools
vnc_dir="$TM_TEST_RUN/vnc"
mkdir -p "$vnc_dir"
export TM_TEST_VNC_PASSWORD=tmvnc-pw
export TM_TEST_VNC_PORT
TM_TEST_VNC_PORT=$(free_port)
printf '%s\n' "$TM_TEST_VNC_PASSWORD" | tigervncpasswd -f >"$vnc_dir/passwd"
chmod 600 "$vnc_dir/passwd"
# The first display number no X server holds yet.
vnc_display=100
while [ -e "/tmp/.X$vnc_display-lock" ] || [ -e "/tmp/.X11-unix/X$vnc_display" ]; do vnc_display=$((vnc_display + 1)); done
Xtigervnc ":$vnc_display" -rfbport "$TM_TEST_VNC_PORT" -interface 127.0.0.1 -localhost -nolisten tcp \
  -geometry 640x480 -depth 24 -SecurityTypes VncAuth,None -rfbauth "$vnc_dir/passwd" \
  -AlwaysShared >"$vnc_dir/log" 2>&1 &
echo $! >"$vnc_dir/pid"
wait_port "$TM_TEST_VNC_PORT"
STOPS+=("kill \$(cat '$vnc_dir/pid')")
