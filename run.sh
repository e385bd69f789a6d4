#!/usr/bin/env bash
# Starts the backend stand-in, waits until it answers, runs the game with commands from standard input, then stops
# the stand-in. Arguments go to the game. Settings: BACKEND_PORT (default 5180), BACKEND_DATA_DIR (default
# .data/backend), GAME_DATA_DIR (default .data/game); the game finds the stand-in through GAME_BACKEND_URL.
set -euo pipefail
cd "$(dirname "$0")"

export BACKEND_PORT="${BACKEND_PORT:-5180}"
export BACKEND_DATA_DIR="${BACKEND_DATA_DIR:-$PWD/.data/backend}"
export GAME_DATA_DIR="${GAME_DATA_DIR:-$PWD/.data/game}"
export GAME_BACKEND_URL="http://127.0.0.1:$BACKEND_PORT"
mkdir -p "$BACKEND_DATA_DIR" "$GAME_DATA_DIR"

if ! built=$(dotnet build Game.sln -nologo -v q 2>&1); then echo "$built" >&2; exit 1; fi

dotnet stubs/Backend/bin/Debug/net10.0/Backend.dll >"$BACKEND_DATA_DIR/../backend.log" 2>&1 &
backend=$!
trap 'kill "$backend" 2>/dev/null || true; wait "$backend" 2>/dev/null || true' EXIT

for _ in $(seq 1 100); do
  if ! kill -0 "$backend" 2>/dev/null; then
    echo "run.sh: the backend stand-in stopped; see $BACKEND_DATA_DIR/../backend.log" >&2
    exit 1
  fi
  if (exec 3<>"/dev/tcp/127.0.0.1/$BACKEND_PORT") 2>/dev/null; then break; fi
  sleep 0.2
done
echo "run.sh: backend stand-in on $GAME_BACKEND_URL" >&2

dotnet Game/bin/Debug/net10.0/Game.dll "$@"
