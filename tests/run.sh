#!/usr/bin/env bash
# Builds APOD Wallpaper and its tests, starts the stand-ins (stubs/host.sh) with a fresh HOME for
# Mono's registry, under Xvfb and openbox (stubs/openbox.xml), runs the NUnit tests (a hang counts
# as a failure) and prints "N passed, N failed".
set -u
. "$(dirname "$0")/../stubs/host.sh"
work=$(mktemp -d)
trap 'host_stop; rm -rf "$work"' EXIT
host_build "$HOST_ROOT/tests/APODWallpaper.Tests.csproj" > "$work/build.log" 2>&1 || { cat "$work/build.log"; exit 1; }
export HOME="$work/home" TMPDIR="$work/tmp" APOD_TEST_WWW="$work/www" APOD_SERVER_LOG="$work/server.log"
mkdir -p "$HOME" "$TMPDIR" "$APOD_TEST_WWW"
host_registry
host_eventlog "$work/eventlog"
host_server "$APOD_TEST_WWW" "$APOD_SERVER_LOG"
host_start Xvfb -displayfd 3 -screen 0 1024x768x24 3> "$work/display" 2> "$work/xvfb.log"
for i in $(seq 100); do [ -s "$work/display" ] && break; sleep 0.1; done
export DISPLAY=":$(cat "$work/display")"
host_start openbox --sm-disable --config-file "$HOST_ROOT/stubs/openbox.xml"
sleep 1
timeout 900 nunit-console -nologo -domain=None "$HOST_ROOT/tests/bin/Release/APODWallpaper.Tests.dll" -xml="$work/result.xml"
rc=$?
total=1 failed=1
if [ -s "$work/result.xml" ]; then
	total=$(grep -o '<test-results [^>]*' "$work/result.xml" | grep -o ' total="[0-9]*"' | grep -o '[0-9]*')
	failed=$(grep -c '<test-case [^>]*success="False"' "$work/result.xml")
fi
echo "$((total - failed)) passed, $failed failed"
[ "$rc" -eq 0 ] && [ "$total" -gt 0 ]
