#!/usr/bin/env bash
# Builds both programs and the stand-ins of stubs/ into bin/, the game folder of a local run.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build config/config.csproj -nologo -v quiet
dotnet build Patcher/Patcher.csproj -nologo -v quiet
gcc -O2 -Wall -shared -fPIC -o bin/libuser32.so stubs/user32.c
gcc -O2 -Wall -o "bin/R2 - PriviVex.exe" stubs/client.c
cp stubs/user32-modes.txt bin/
