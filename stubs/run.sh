#!/usr/bin/env bash
# Start command here: bash stubs/run.sh <program folder>
# Builds the launcher, makes the program folder with Catalogs/ and the Astrometrica stand-in,
# serves stubs/server on 127.0.0.1 as both the catalog and the files server, and runs the launcher in that folder.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
folder=${1:?usage: bash stubs/run.sh <program folder>}
dotnet build "$stubs/../src" --nologo -v q
mkdir -p "$folder/Catalogs"
[ -e "$folder/Astrometrica.exe" ] || cp -p "$stubs/Astrometrica.exe" "$folder/"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$stubs/server" >/dev/null 2>&1 &
server=$!
trap 'kill $server' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.1; done
cd "$folder"
MPCORB_URL="http://127.0.0.1:$port/MPCORB.DAT.gz" MANIFEST_URL="http://127.0.0.1:$port/manifest.txt" \
UPDATE_FILES_URL_BASE="http://127.0.0.1:$port/" dotnet "$stubs/../src/bin/Debug/net10.0/JALTENOR_Astrometrica_Launcher.dll"
