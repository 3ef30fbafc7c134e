# The DPAPI stand-in (stubs/crypt32/crypt32.c) built with gcc into the run folder, where the
# tests load it for the program's crypt32.dll and kernel32.dll imports. Its key is kept in the
# user's profile (~/.config/tm-dpapi/key), as DPAPI keeps its keys.
need_packages gcc libssl-dev
dpapi_dir="$TM_TEST_RUN/dpapi"
mkdir -p "$dpapi_dir"
gcc -shared -fPIC -O2 -o "$dpapi_dir/crypt32.dll.so" stubs/crypt32/crypt32.c -lcrypto
ln -sf crypt32.dll.so "$dpapi_dir/kernel32.dll.so"
export LD_LIBRARY_PATH="$dpapi_dir${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
