#!/usr/bin/env bash
# Builds, then starts the wrapper from game/ (or Setup.exe with "./run.sh setup"). Needs an X
# display: on a headless machine, xvfb-run -a -s "-screen 0 1280x720x24" ./run.sh
set -e
cd "$(dirname "$0")"
if [ "$1" != setup ] && [ "$(id -u)" != 0 ]; then echo "run.sh: run the wrapper as root (Mono cannot elevate it)." >&2; exit 1; fi
./build.sh
. ./pulse.sh
cd game
export MONO_IOMAP=all
if [ "$1" = setup ]; then exec mono Setup.exe; fi
exec mono TOMBRAIDER_O.L.D.exe
