# Sourced: starts a PulseAudio server (null sink) when none answers, for the game's sound.
export XDG_RUNTIME_DIR="${XDG_RUNTIME_DIR:-/tmp/tombraidero-runtime}"
mkdir -p "$XDG_RUNTIME_DIR" && chmod 700 "$XDG_RUNTIME_DIR"
pactl info >/dev/null 2>&1 || pulseaudio -D --exit-idle-time=-1
