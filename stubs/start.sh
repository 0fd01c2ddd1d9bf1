#!/usr/bin/env bash
# Starts APOD Wallpaper on this machine's DISPLAY with the stand-ins for the Windows host:
# the user32 desktop, the registry keys, the event log, the APOD site and beacon server, trayer.
# APOD_WWW names the folder served (default stubs/www); the server's log is in $APOD_LOG.
set -u
. "$(dirname "$0")/host.sh"
trap host_stop EXIT
[ -f "$HOST_ROOT/bin/Release/APODWallpaper.exe" ] && [ -f "$HOST_ROOT/bin/Release/libuser32.so" ] || host_build || exit 1
host_registry
host_eventlog "$HOME/.apodwallpaper/eventlog"
export APOD_LOG="${APOD_LOG:-$HOME/.apodwallpaper/server.log}"
host_server "${APOD_WWW:-$HOST_ROOT/stubs/www}" "$APOD_LOG"
echo "APOD stand-in on $http_proxy, log $APOD_LOG, event log $MONO_EVENTLOG_TYPE"
host_start trayer --edge bottom --align right --widthtype pixel --width 64 --height 24
export MONO_TRACE_LISTENER=Console.Out
mono "$HOST_ROOT/bin/Release/APODWallpaper.exe"
