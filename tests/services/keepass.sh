# A KeePass 4 database made by Debian's keepassxc-cli (Argon2 key derivation, the tool's
# default), with one entry at the root and one in a group.
# Exports TM_TEST_KDBX (the file) and TM_TEST_KDBX_PASSWORD (its master password).
need_packages keepassxc
kp_dir="$TM_TEST_RUN/keepass"
mkdir -p "$kp_dir"
export TM_TEST_KDBX="$kp_dir/test.kdbx" TM_TEST_KDBX_PASSWORD="kp-master-1"
printf '%s\n%s\n' "$TM_TEST_KDBX_PASSWORD" "$TM_TEST_KDBX_PASSWORD" \
  | keepassxc-cli db-create -q -t 100 -p "$TM_TEST_KDBX" >/dev/null
printf '%s\n%s\n' "$TM_TEST_KDBX_PASSWORD" "s3cret-one" \
  | keepassxc-cli add -q -u alice --url ssh://host1.test:2222 -p "$TM_TEST_KDBX" "Server One" >/dev/null
printf '%s\n' "$TM_TEST_KDBX_PASSWORD" | keepassxc-cli mkdir -q "$TM_TEST_KDBX" Servers >/dev/null
printf '%s\n%s\n' "$TM_TEST_KDBX_PASSWORD" "desk-pass" \
  | keepassxc-cli add -q -u bob --url rdp://10.1.2.3 -p "$TM_TEST_KDBX" "Servers/Desk" >/dev/null
