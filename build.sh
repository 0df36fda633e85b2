#!/usr/bin/env bash
# Builds everything: the Windows DLL stand-ins, the program and the stand-ins beside it.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/win/build.sh
dotnet build -nologo -v q src/ObtaRio.csproj
dotnet build -nologo -v q studio/ObtaRioStudio.csproj
dotnet build -nologo -v q stubs/obs/obs.csproj
# The OBS stand-in runs under a copy of the Mono runtime named obs64 (see stubs/obs/Obs.cs); made here
# so that no run has to make it under MONO_IOMAP, which folds 64BIT onto 64bit.
mkdir -p stubs/obs/bin/64BIT && cp -f "$(readlink -f "$(command -v mono-sgen)")" stubs/obs/bin/64BIT/obs64.exe
