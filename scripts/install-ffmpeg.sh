#!/usr/bin/env bash
# Builds FFmpeg 7.1 (shared libraries and the ffmpeg program) from Debian 13's source package
# into a fixed prefix, once per machine; skipped when the prefix already holds it.
set -euo pipefail
PREFIX="${FFMPEG71_PREFIX:-/opt/ffmpeg-7.1}"
if [ -x "$PREFIX/bin/ffmpeg" ] && ls "$PREFIX"/lib/libavcodec.so.61 >/dev/null 2>&1; then
    exit 0
fi
SUDO=""; [ "$(id -u)" -ne 0 ] && SUDO=sudo
if ! grep -rqs "trixie" /etc/apt/sources.list /etc/apt/sources.list.d/; then
    echo "deb-src http://deb.debian.org/debian trixie main" | $SUDO tee /etc/apt/sources.list.d/trixie-src.list >/dev/null
fi
$SUDO apt-get update -qq
$SUDO apt-get install -y -qq dpkg-dev gcc make nasm pkg-config libx264-dev zlib1g-dev >/dev/null
WORK="$(mktemp -d)"
cd "$WORK"
apt-get source -qq --download-only ffmpeg/trixie >/dev/null
dpkg-source -x --skip-debianization ffmpeg_*.dsc src >/dev/null
cd src
./configure --prefix="$PREFIX" --enable-shared --disable-static --enable-gpl --enable-libx264 --disable-doc \
    --extra-ldflags="-Wl,-rpath,$PREFIX/lib" >/dev/null
make -j"$(nproc)" >/dev/null
$SUDO make install >/dev/null
cd / && rm -rf "$WORK"
