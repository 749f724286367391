#!/usr/bin/env bash
# Builds Login.exe and the stand-ins into out/. For Mono runs, the kernel32 stand-in and its dllmap
# (Login.exe.config) are laid beside Login.exe.
set -euo pipefail
cd "$(dirname "$0")"
for p in Login.csproj stubs/GameClient/GameClient.csproj stubs/PatchSite/PatchSite.csproj; do
  dotnet build "$p" -c Release -nologo -v q -clp:ErrorsOnly
done
mkdir -p out/stubs
cp bin/Release/net48/Login.exe stubs/kernel32/Login.exe.config out/
gcc -shared -fPIC -O2 -o out/libkernel32stub.so stubs/kernel32/kernel32.c
cp stubs/GameClient/bin/Release/net48/GameClient.exe stubs/PatchSite/bin/Release/net48/PatchSite.exe out/stubs/
cp bin/Release/net48/Login.exe out/stubs/
echo "built: out/Login.exe, out/stubs/"
