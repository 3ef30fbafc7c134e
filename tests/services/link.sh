# The link client library's stand-in (stubs/bursulink_client/bursulink_client.c) built with gcc
# into a folder of the run under the name BraromexLinkNative probes for. Exports TM_TEST_LINK_DIR.
need_packages gcc libssl-dev
export TM_TEST_LINK_DIR="$TM_TEST_RUN/link"
mkdir -p "$TM_TEST_LINK_DIR"
# The soname lets the P/Invokes find the copy the probe has loaded by its full path.
gcc -shared -fPIC -O2 -Wl,-soname,bursulink_client.dll -o "$TM_TEST_LINK_DIR/bursulink_client.dll" \
  stubs/bursulink_client/bursulink_client.c -lcrypto -lpthread
