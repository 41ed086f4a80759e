#!/usr/bin/env bash
# Builds Helper and runs its commands under Mono as its callers do, each check on a fresh registry.
cd "$(dirname "$0")/.." || exit 1
dotnet build -nologo -v q || exit 1
exe=$PWD/bin/Debug/net48/Helper.exe
root=$(mktemp -d); trap 'rm -rf "$root"' EXIT
passed=0 failed=0

fresh() { T=$(mktemp -d -p "$root"); export HOME=$T MONO_REGISTRY_PATH=$T/reg; }
# Runs Helper; prints its output lines and then "exit N", joined by "|". Its stderr goes to $T/err.
run() { local out; out=$(mono "$exe" "$@" 2>"$T/err"; echo "exit $?"); echo "${out//$'\n'/|}"; }
check() {
	if [ "$2" == "$3" ]; then passed=$((passed + 1))
	else failed=$((failed + 1)); echo "FAIL: $1: expected '$2', got '$3'"; fi
}

fresh; check "get, empty registry" "0||||exit 0" "$(run get)"

fresh; mkdir -p "$T/reg/LocalMachine/software/microsoft/cryptography"
echo '<values><value name="MachineGuid" type="string">4d6e1c2a-0b7f-4e2e-9a53-1f0c8d7b6a90</value></values>' \
	>"$T/reg/LocalMachine/software/microsoft/cryptography/values.xml"
check "machineid" "4d6e1c2a-0b7f-4e2e-9a53-1f0c8d7b6a90|exit 0" "$(run machineid)"
fresh; check "machineid, none" "|exit 0" "$(run machineid)"

fresh; check "isadmin, root" "exit 0" "$(run isadmin)"
cp "$exe" "$root/"; chmod 755 "$root"
setpriv --reuid=nobody --regid=nogroup --clear-groups mono "$root/Helper.exe" isadmin 2>/dev/null
check "isadmin, nobody" 1 $?

fresh; check "unknown command" "exit 64" "$(run frob)"
check "unknown command, stderr" "unknown command" "$(cat "$T/err")"
check "set, no server" "exit 1" "$(run set)"
grep -q "outside the bounds" "$T/err"; check "set, no server, stderr" 0 $?

fresh; check "set" "exit 0" "$(run set proxy.test:3128)"
check "get after set" "1|proxy.test:3128|<local>||exit 0" "$(run get)"
run set proxy.test:3128 "*.test" >/dev/null
check "set with bypass" "1|proxy.test:3128|*.test||exit 0" "$(run get)"
check "clear" "exit 0" "$(run clear)"
check "get after clear" "0|proxy.test:3128|*.test||exit 0" "$(run get)"

fresh; run restore 1 proxy.test:3128 "<local>" http://pac.test/p.pac >/dev/null
run set proxy.test:8080 >/dev/null
check "set drops AutoConfigURL" "1|proxy.test:8080|<local>||exit 0" "$(run get)"

fresh; run set 127.0.0.1:17890 >/dev/null
check "clear-ours, ours" "exit 0" "$(run clear-ours)"
check "get after clear-ours, ours" "0|127.0.0.1:17890|<local>||exit 0" "$(run get)"
fresh; run set proxy.test:3128 >/dev/null
check "clear-ours, not ours" "exit 0" "$(run clear-ours)"
check "get after clear-ours, not ours" "1|proxy.test:3128|<local>||exit 0" "$(run get)"

fresh; check "restore" "exit 0" "$(run restore 1 proxy.test:3128 "*.test" http://pac.test/p.pac)"
check "get after restore" "1|proxy.test:3128|*.test|http://pac.test/p.pac|exit 0" "$(run get)"
# "-" and "" leave server and bypass as they were; with no server the proxy stays off.
run restore 1 - "" >/dev/null
check "restore, no server" "0|proxy.test:3128|*.test||exit 0" "$(run get)"

fresh; set -m; sleep 30 & pid=$!; set +m
check "stop" "exit 0" "$(run stop $pid)"
wait $pid; check "stop ends by SIGINT" 130 $?
sleep 0 & pid=$!; wait $pid
check "stop, no process" "exit 3" "$(run stop $pid)"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
