#!/usr/bin/env bash
# Starts the updater on this machine: builds it, lays out an install folder with the
# client stand-in, serves the example mirror (stubs/mirror) on 127.0.0.1 and runs
# BelsaVan.exe --from-caldenia. Extra arguments go to the updater (--preview, --launch-options).
# INSTALL_DIR (default /tmp/caldenia-install) and MIRROR_PORT (default 8765) can be set.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
install=${INSTALL_DIR:-/tmp/caldenia-install}
port=${MIRROR_PORT:-8765}

dotnet build "$root/Caldenia.slnx" -nologo -v q
mkdir -p "$install"
cp -r "$root/src/NewUpdater.App/bin/Debug/net48/." "$install/"
# Mono starts Runtime\CaldeniaClient.exe as Runtime/CaldeniaClient.exe; File.Exists looks for the
# file of that whole name, so a link of that name points at the stand-in.
mkdir -p "$install/Runtime"
cc -o "$install/Runtime/CaldeniaClient.exe" "$root/stubs/client/caldenia-client.c"
ln -sf Runtime/CaldeniaClient.exe "$install/Runtime\\CaldeniaClient.exe"
cat > "$install/newupdater.ini" <<INI
[Updater]
Mirror=http://127.0.0.1:$port/
RequestTimeoutMs=5000
INI

python3 -m http.server "$port" --bind 127.0.0.1 --directory "$root/stubs/mirror" >/dev/null 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1

run=(mono "$install/BelsaVan.exe" --from-caldenia "$@")
if [ -z "${DISPLAY:-}" ]; then run=(xvfb-run -a "${run[@]}"); fi
(cd "$install" && "${run[@]}")
# The second stage installs after the updater has closed.
while pgrep -f NewSecondStageUpdater.exe >/dev/null; do sleep 1; done
echo "Install folder: $install (newupdater.log, client-standin.log)"
