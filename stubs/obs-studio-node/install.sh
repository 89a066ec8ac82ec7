#!/usr/bin/env bash
# Installs the OBS engine stand-in (obs64.exe launcher + ObsStub.dll) into HOME/obs-studio-node,
# the runtime folder FenriNix starts it from (`FenriNix -home HOME`). Builds it once; quick when built.
# Usage: bash stubs/obs-studio-node/install.sh HOME
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
TARGET="${1:?usage: install.sh HOME}/obs-studio-node"
OUT="$HERE/bin/standin"
IPC="$HERE/../../FenriNix/src/FenriNix/ObsIpc"

# Test classes install into their homes at once: one install at a time, so none copies a file that
# another's build is still writing.
mkdir -p "$HERE/bin"
exec 9>"$HERE/bin/install.lock"
flock 9

if [ ! -f "$OUT/ObsStub.dll" ] || [ -n "$(find "$HERE"/*.cs "$HERE"/*.csproj "$IPC"/IpcValue*.cs -newer "$OUT/ObsStub.dll")" ]; then
    dotnet build "$HERE/ObsStub.csproj" -c Release -o "$OUT" -nologo -v q >&2 9>&-
    touch "$OUT/ObsStub.dll"
fi
mkdir -p "$TARGET"
cp -p "$OUT"/ObsStub.dll "$OUT"/ObsStub.runtimeconfig.json "$OUT"/ObsStub.deps.json "$HERE/obs64.exe" "$TARGET/"
