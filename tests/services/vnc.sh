# TigerVNC server (Xtigervnc from Debian) on a free loopback port, with a throw-away VNC password.
# Exports TM_TEST_VNC_PORT, TM_TEST_VNC_PASSWORD and TM_TEST_VNC_DISPLAY (its X display). Security
# types None and VncAuth are both offered, None first, so a viewer without a password takes None.
# xsetroot, xdotool and xinput let the tests change the desktop and read what input reached it.
need_packages tigervnc-standalone-server tigervnc-tools x11-xserver-utils xdotool xinput
vnc_dir="$TM_TEST_RUN/vnc"
mkdir -p "$vnc_dir"
export TM_TEST_VNC_PASSWORD=tmvnc-pw
export TM_TEST_VNC_PORT TM_TEST_VNC_DISPLAY
TM_TEST_VNC_PORT=$(free_port)
printf '%s\n' "$TM_TEST_VNC_PASSWORD" | tigervncpasswd -f >"$vnc_dir/passwd"
chmod 600 "$vnc_dir/passwd"
# The first display number no X server holds yet.
vnc_display=100
while [ -e "/tmp/.X$vnc_display-lock" ] || [ -e "/tmp/.X11-unix/X$vnc_display" ]; do vnc_display=$((vnc_display + 1)); done
TM_TEST_VNC_DISPLAY=":$vnc_display"
Xtigervnc ":$vnc_display" -rfbport "$TM_TEST_VNC_PORT" -interface 127.0.0.1 -localhost -nolisten tcp \
  -geometry 640x480 -depth 24 -SecurityTypes None,VncAuth -rfbauth "$vnc_dir/passwd" \
  -AlwaysShared >"$vnc_dir/log" 2>&1 &
echo $! >"$vnc_dir/pid"
wait_port "$TM_TEST_VNC_PORT"
STOPS+=("kill \$(cat '$vnc_dir/pid')")
