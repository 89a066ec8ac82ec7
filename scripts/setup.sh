#!/usr/bin/env bash
# Installs what a new machine lacks and builds every part and stand-in (see README.md).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
cd "$ROOT"
SUDO=""; [ "$(id -u)" -ne 0 ] && SUDO=sudo

# Debian packages: X display (Xvfb) and its tools, GLFW and Mesa for the OpenTK stand-in,
# X11 headers for the Windows desktop stand-in, Debian's ffmpeg for the OBS engine stand-in, fonts.
PKGS="xvfb xauth x11-utils xterm gcc make libx11-dev libxrandr-dev libglfw3 libgl1-mesa-dri ffmpeg fontconfig fonts-dejavu-core"
MISSING=""
for p in $PKGS; do dpkg -s "$p" >/dev/null 2>&1 || MISSING="$MISSING $p"; done
if [ -n "$MISSING" ]; then
    $SUDO apt-get update -qq
    DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq $MISSING >/dev/null
fi

# FFmpeg 7.1 (once per machine) and its libraries beside the stubs/ffmpeg wrapper.
bash scripts/install-ffmpeg.sh 2>/dev/null
PREFIX="${FFMPEG71_PREFIX:-/opt/ffmpeg-7.1}"
for lib in "$PREFIX"/lib/lib*.so*; do ln -sf "$lib" stubs/ffmpeg/; done

# Windows desktop stand-in for FenriNix.
make -s -C stubs/win32

dotnet build Welmera.sln -v q -nologo
