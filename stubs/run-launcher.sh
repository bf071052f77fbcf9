#!/usr/bin/env bash
# Starts the DALSAVO Client here with its stand-ins: builds the solution, starts the DALSAVO service
# stand-in on 127.0.0.1, points the launcher at it (DALSAVO_SERVICE) and runs DALSAVO.exe under Mono with
# libshell32.so and the Microsoft.VisualBasic stand-in beside it. Arguments go to DALSAVO.exe.
# DALSAVO_STATE (the stand-in's state folder), DALSAVO_PORT, and DALSAVO_RELEASE_VERSION with
# DALSAVO_RELEASE_EXE (a launcher release for the stand-in to offer) are optional.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/DALSAVO.slnx" -v q -nologo > /dev/null
state="${DALSAVO_STATE:-$root/.service-state}"
port="${DALSAVO_PORT:-8765}"
bin="$root/src/bin/Debug/net48"
# Without a release of its own, the stand-in publishes this build at the version BuildInfo.cs holds.
release=("$(sed -n 's/.*Version = "\(.*\)".*/\1/p' "$root/src/DALSAVO.Launcher/Core/BuildInfo.cs")" "$bin/DALSAVO.exe")
if [ -n "${DALSAVO_RELEASE_VERSION:-}" ]; then release=("$DALSAVO_RELEASE_VERSION" "$DALSAVO_RELEASE_EXE"); fi
mono "$root/stubs/Service/bin/Debug/net48/DalsavoService.exe" "$port" "$state" "${release[@]}" &
service=$!
trap 'kill $service 2>/dev/null' EXIT
sleep 1
status=0
DALSAVO_SERVICE="http://127.0.0.1:$port/" LD_LIBRARY_PATH="$bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" mono "$bin/DALSAVO.exe" "$@" || status=$?
# An update's --apply-update copy and the launcher it restarts name this build's DALSAVO.exe too (so does the stand-in).
while [ -n "$(pgrep -f "$bin/DALSAVO.exe" | grep -vx "$service")" ]; do sleep 1; done
exit $status
