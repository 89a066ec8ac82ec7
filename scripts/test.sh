#!/usr/bin/env bash
# The project's test command: installs what is missing, builds everything, runs all tests under Xvfb.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
cd "$ROOT"
bash scripts/setup.sh
export LD_LIBRARY_PATH="$ROOT/stubs/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
xvfb-run -a -s "-screen 0 1920x1080x24" dotnet test Welmera.sln --no-build -v q -nologo
