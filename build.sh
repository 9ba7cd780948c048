#!/usr/bin/env bash
# Builds everything and lays out game/ as the wrapper expects it (see README, "Starting").
set -e
cd "$(dirname "$0")"
dotnet build TOMBRAIDERO.slnx -c Release -v q -nologo

rm -rf game
mkdir -p game/FMVs game/engine/FMVs
cp TOMBRAIDER_O.L.D/bin/Release/net48/*.exe TOMBRAIDER_O.L.D/bin/Release/net48/*.dll TOMBRAIDER_O.L.D/bin/Release/net48/*.config game/
cp Setup/bin/Release/net48/Setup.exe game/
# Win32 stand-in: Mono finds "user32.dll" and "kernel32.dll" as lib<name>.so beside the exe.
gcc -shared -fPIC -O2 -Wall -o game/libuser32.so stubs/win32/win32.c -lX11 -lXRes -lXfixes -lpthread
cp game/libuser32.so game/libkernel32.so
# mpv.exe is Debian's mpv.
ln -s "$(command -v mpv)" game/mpv.exe
# Game stand-in, also under the lower-case name Setup asks for (Linux names are case-sensitive).
cp stubs/TOMB4/bin/Release/net48/TOMB4.exe game/engine/TOMB4.exe
cp stubs/TOMB4/bin/Release/net48/TOMB4.exe game/engine/tomb4.exe
# Movies: test pattern with sound; the game's own is long enough to outlast mpv at the game's read pace.
ffmpeg -loglevel error -f lavfi -i testsrc=duration=3:size=640x360:rate=25 -f lavfi -i sine=frequency=660:duration=3 \
    -c:v mpeg4 -c:a mp3 game/FMVs/startup.avi
ffmpeg -loglevel error -f lavfi -i testsrc2=duration=4:size=640x360:rate=25 -f lavfi -i sine=frequency=330:duration=4 \
    -c:v mpeg4 -b:v 1M -c:a mp3 game/engine/FMVs/intro.avi
