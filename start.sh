#!/usr/bin/env bash
# Starts the program with the stand-ins from stubs/: the unit behind hidapi, Windows' INI calls,
# and the update server (the sample bundle, zipped and served on 127.0.0.1 by python3).
set -e
here="$(cd "$(dirname "$0")" && pwd)"
bash "$here/stubs/build.sh"
dotnet build "$here/src/DIYPre_ConfigTool" -c Release -nologo -v q -clp:ErrorsOnly
out="$here/src/DIYPre_ConfigTool/bin/Release/net48"
served="$(mktemp -d)"
python3 -c 'import glob, os, sys, zipfile
with zipfile.ZipFile(sys.argv[1] + "/DiyPreAmp.zip", "w") as z:
    for f in sorted(glob.glob(sys.argv[2] + "/*.upd") + glob.glob(sys.argv[2] + "/*.hex")): z.write(f, os.path.basename(f))' "$served" "$here/stubs/bundle"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server "$port" --bind 127.0.0.1 --directory "$served" >/dev/null 2>&1 &
server=$!
trap 'kill $server; rm -rf "$served"' EXIT
# The update URL setting points at this machine's server.
sed -i "s#<value>.*</value>#<value>http://127.0.0.1:$port/</value>#" "$out/DIYPre_ConfigTool.exe.config"
LD_LIBRARY_PATH="$here/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" mono "$out/DIYPre_ConfigTool.exe"
