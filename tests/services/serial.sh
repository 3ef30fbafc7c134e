# A serial line made of a socat pty pair. The program refuses /dev/pts/* (a terminal, not a serial
# port), so the two ends are linked under /dev. Exports TM_TEST_SERIAL_PORT (the end the program
# opens) and TM_TEST_SERIAL_PEER (the other end, which the test reads and writes). A pty has no
# modem lines: setting DTR on it fails (ENOTTY), so a test opens it with RTS/CTS flow control.
need_packages socat
# Named after this run, so runs from other worktrees never open or remove each other's pair.
serial_run=${TM_TEST_RUN##*.}
export TM_TEST_SERIAL_PORT=/dev/ttyTM$serial_run-a TM_TEST_SERIAL_PEER=/dev/ttyTM$serial_run-b
socat pty,raw,echo=0,link="$TM_TEST_SERIAL_PORT" pty,raw,echo=0,link="$TM_TEST_SERIAL_PEER" 2>"$TM_TEST_RUN/serial.log" &
STOPS+=("kill $!")
for _ in $(seq 1 50); do [ -e "$TM_TEST_SERIAL_PEER" ] && break; sleep 0.1; done
[ -e "$TM_TEST_SERIAL_PEER" ] || { echo "socat made no pty pair" >&2; return 1; }
