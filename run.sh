#!/usr/bin/env bash
# Starts the program under Xvfb with the stand-ins of stubs/: the web stand-in (stores, exchange
# rates, the maker's server and the sign-in) on a free port as the HTTP proxy, the WMPLib stand-in as the player, and a new temporary
# data folder. Prints the display, so that `DISPLAY=:N import -window root shot.png` shows the window.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build 002_SoundHound/SoundHound.csproj -nologo -v q
dotnet build stubs/WebStandIn/WebStandIn.csproj -nologo -v q

port=$((20000 + RANDOM % 20000))
while (echo >"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do port=$((port + 1)); done
display=99
while [ -e "/tmp/.X$display-lock" ]; do display=$((display + 1)); done
data=$(mktemp -d)

Xvfb ":$display" -screen 0 1280x800x24 >/dev/null 2>&1 &
xvfb=$!
until [ -e "/tmp/.X11-unix/X$display" ]; do sleep 0.2; done
mono stubs/WebStandIn/bin/Debug/net48/WebStandIn.exe "$port" >"$data/webstandin.log" 2>&1 &
standin=$!
trap 'kill $standin $xvfb 2>/dev/null' EXIT
until grep -q "listening on $port" "$data/webstandin.log"; do sleep 0.2; done

# Core takes the user's country, so the currency of prices, from the machine's region
case "${LANG:-C}" in C|C.*|POSIX) export LANG=en_GB.UTF-8 ;; esac
echo "display :$display, data folder $data; look at the window with: DISPLAY=:$display import -window root shot.png"
DISPLAY=":$display" http_proxy="http://127.0.0.1:$port" SOUNDHOUND_DATA="$data" \
    mono 002_SoundHound/bin/Debug/net48/SoundHound.exe "$@"
