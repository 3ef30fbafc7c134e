#!/usr/bin/env bash
# Builds the solution and runs every test. Each script in tests/services/ installs (Debian
# packages), starts on 127.0.0.1 and exports the address of one local server the tests need, with
# a throw-away data folder; everything started is stopped on exit.
# TM_TEST_FILTER narrows the run to tests whose full name holds it (e.g. TM_TEST_FILTER=Data).
set -euo pipefail
cd "$(dirname "$0")/.."

export TM_TEST_RUN
TM_TEST_RUN=$(mktemp -d /tmp/tm-tests.XXXXXX)
chmod 755 "$TM_TEST_RUN"
STOPS=()
stop_all() {
  local i
  for ((i = ${#STOPS[@]} - 1; i >= 0; i--)); do eval "${STOPS[$i]}" >/dev/null 2>&1 || true; done
  rm -rf "$TM_TEST_RUN"
}
trap stop_all EXIT

APT_UPDATED=
# need_packages PKG...: installs the Debian packages that are not installed yet.
need_packages() {
  local missing=() p
  for p in "$@"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
  [ ${#missing[@]} -eq 0 ] && return 0
  if [ -z "$APT_UPDATED" ]; then apt-get update -qq; APT_UPDATED=1; fi
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
}
# free_port: a free TCP port on 127.0.0.1.
free_port() {
  python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'
}
# wait_port PORT [SECONDS]: waits until something listens on 127.0.0.1:PORT.
wait_port() {
  local i
  for ((i = 0; i < ${2:-30} * 10; i++)); do
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.1
  done
  echo "nothing listens on 127.0.0.1:$1" >&2
  return 1
}

for service in tests/services/*.sh; do
  [ -e "$service" ] || continue
  # shellcheck source=/dev/null
  source "$service"
done

dotnet build TerminalManager.sln -nologo -clp:NoSummary
filter=()
[ -n "${TM_TEST_FILTER:-}" ] && filter=(--filter "FullyQualifiedName~$TM_TEST_FILTER")
log="$TM_TEST_RUN/test.log"
status=0
dotnet test tests/TerminalManager.Tests/TerminalManager.Tests.csproj --no-build -nologo "${filter[@]}" 2>&1 | tee "$log" || status=$?
summary=$(grep -E '(Passed|Failed)!' "$log" | tail -1 || true)
passed=$(sed -nE 's/.*Passed: *([0-9]+).*/\1/p' <<<"$summary")
failed=$(sed -nE 's/.*Failed: *([0-9]+).*/\1/p' <<<"$summary")
echo "${passed:-0} passed, ${failed:-0} failed"
exit $status
