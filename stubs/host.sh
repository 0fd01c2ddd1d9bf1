# The Windows host under Mono: builds the program and the user32 stand-in, makes the registry keys
# Windows always has, sets up Mono's local event log and starts the APOD stand-in server.
# Sourced by stubs/start.sh and tests/run.sh; host_stop stops what it started.
HOST_ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
HOST_PIDS=()
export LD_LIBRARY_PATH="$HOST_ROOT/bin/Release${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

# host_build [PROJECT]: builds PROJECT (default the program) and libuser32.so beside the program.
host_build() {
	xbuild /nologo /verbosity:quiet "${1:-$HOST_ROOT/APODWallpaper.csproj}" || return 1
	gcc -shared -fPIC -o "$HOST_ROOT/bin/Release/libuser32.so" "$HOST_ROOT/stubs/user32.c"
}

# host_registry: HKCU\Control Panel\Desktop and HKCU\Software\Microsoft\Windows\CurrentVersion\Run.
host_registry() {
	local hkcu="$HOME/.mono/registry/CurrentUser"
	mkdir -p "$hkcu/control panel/desktop" "$hkcu/software/microsoft/windows/currentversion/run"
}

# host_eventlog DIR: the event log writes to DIR/Application/N.log.
host_eventlog() {
	mkdir -p "$1/Application/Application"
	export MONO_EVENTLOG_TYPE="local:$1"
}

# host_server ROOT LOG: serves ROOT on a free loopback port, logs to LOG and points http_proxy at it.
host_server() {
	python3 "$HOST_ROOT/stubs/apod_server.py" "$1" > "$2" 2>&1 &
	HOST_PIDS+=($!)
	local i
	for i in $(seq 50); do [ -s "$2" ] && break; sleep 0.1; done
	export http_proxy="http://127.0.0.1:$(head -n 1 "$2")"
}

# host_start COMMAND...: runs COMMAND in the background, to be stopped by host_stop.
host_start() {
	"$@" &
	HOST_PIDS+=($!)
}

host_stop() {
	local i
	for ((i = ${#HOST_PIDS[@]} - 1; i >= 0; i--)); do
		kill "${HOST_PIDS[i]}" 2>/dev/null && wait "${HOST_PIDS[i]}" 2>/dev/null
	done
	HOST_PIDS=()
}
