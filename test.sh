#!/usr/bin/env bash
# Builds everything, then runs the tests under an X display (Xvfb when none is given).
set -euo pipefail
cd "$(dirname "$0")"
bash build.sh
export MONO_IOMAP=all LD_LIBRARY_PATH="$PWD/stubs/win" BUZZ_NO_UPDATE_CHECK=1
if [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a -s "-screen 0 1600x1000x24" dotnet test -nologo tests/ObtaRio.Tests "$@"
fi
exec dotnet test -nologo tests/ObtaRio.Tests "$@"
