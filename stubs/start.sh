#!/usr/bin/env bash
# Starts the player here with its stand-ins: site.py for the site and LRCLIB on 127.0.0.1:8711,
# bin/browser as the system browser and bin/explorer.exe for Explorer. Ctrl-C stops it all.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
out=$root/src/OnslaughtMusic/bin/Debug/net48
dotnet build "$root/src/OnslaughtMusic" -v q -nologo
cp "$root/stubs/update.json" "$out/update.json"
python3 "$root/stubs/site.py" 8711 2>/dev/null &
trap 'kill $! 2>/dev/null' EXIT
export PATH=$root/stubs/bin:$PATH BROWSER=$root/stubs/bin/browser ONSLAUGHT_MUSIC_LRCLIB=http://127.0.0.1:8711
# With no desktop files to read, xdg-open turns to $BROWSER even where a browser is installed.
export XDG_DATA_DIRS=$root/stubs
cd "$out"
if [ -n "${DISPLAY:-}" ]; then mono OnslaughtMusic.exe; else xvfb-run -a mono OnslaughtMusic.exe; fi
