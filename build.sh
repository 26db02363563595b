#!/usr/bin/env bash
# Builds the programs and the stand-ins, lays out the payload folder out/payload/Connecting-PC, zips it
# into the installer out/setup/Connecting-PC-Setup.exe, and builds the tests.
set -euo pipefail
cd "$(dirname "$0")"
out=$PWD/out; app=$out/payload/Connecting-PC
build() { dotnet build "$1" -nologo -v q -c Release -o "$out/$2"; }
build Connecting-PC launcher; build Uninstall uninstall; build stubs/python python
rm -rf "$out/payload"; mkdir -p "$app/runtime"
cp "$out/launcher/Connecting-PC.exe" "$out/uninstall/Uninstall.exe" "$app/"
cp "$out/python/python.exe" "$app/runtime/python.exe"; cp "$out/python/python.exe" "$app/runtime/pythonw.exe"
cp -r stubs/app/. "$app/"
# One line per file, "<sha256>  <path>", the format that Uninstall.ReadRelease reads.
(cd "$app" && find . -type f ! -name FILES.sha256 | sed 's|^\./||' | LC_ALL=C sort | xargs -d '\n' sha256sum > FILES.sha256)
# Fixed times keep the zip, and so BuildInfo.PayloadSHA256, the same from one build to the next.
find "$out/payload" -exec touch -d 2000-01-01 {} +
rm -f "$out/payload.zip"; (cd "$out/payload" && zip -qrX "$out/payload.zip" Connecting-PC)
sha=$(sha256sum "$out/payload.zip" | cut -d' ' -f1)
sed -i "s/PayloadSHA256 = \"[0-9a-f]*\"/PayloadSHA256 = \"$sha\"/" Connecting-PC-Setup/src/BuildInfo.cs
mkdir -p "$out/stubs"; gcc -shared -fPIC -O2 $(pkg-config --cflags mono-2) -o "$out/stubs/libwinapi.so" stubs/windows/winapi.c
build Connecting-PC-Setup setup; build stubs/windows/WScript.Shell.csproj setup
dotnet build tests -nologo -v q -c Release
