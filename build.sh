#!/usr/bin/env bash
# Builds everything: the Windows DLL stand-ins, the program and the stand-ins beside it.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/win/build.sh
dotnet build -nologo -v q src/ObtaRio.csproj
dotnet build -nologo -v q studio/ObtaRioStudio.csproj
dotnet build -nologo -v q stubs/obs/obs.csproj
