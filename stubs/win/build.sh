#!/usr/bin/env bash
# Builds the Windows DLL stand-ins (see win.c) into this folder.
set -e
cd "$(dirname "$0")"
for n in ole32 user32 kernel32; do gcc -shared -fPIC -O2 -o lib$n.so win.c; done
