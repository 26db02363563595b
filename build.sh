#!/usr/bin/env bash
# Builds the programs and the stand-ins, then lays out the payload folder out/payload/Connecting-PC.
set -euo pipefail
cd "$(dirname "$0")"
out=$PWD/out; app=$out/payload/Connecting-PC
build() { dotnet build "$1" -nologo -v q -c Release -o "$out/$2"; }
build 002_part launcher; build 003_part uninstall; build stubs/python python
rm -rf "$out/payload"; mkdir -p "$app/runtime"
cp "$out/launcher/Connecting-PC.exe" "$out/uninstall/Uninstall.exe" "$app/"
cp "$out/python/python.exe" "$app/runtime/python.exe"; cp "$out/python/python.exe" "$app/runtime/pythonw.exe"
cp -r stubs/app/. "$app/"
# One line per file, "<sha256>  <path>", the format that Uninstall.ReadRelease reads.
(cd "$app" && find . -type f ! -name FILES.sha256 | sed 's|^\./||' | LC_ALL=C sort | xargs -d '\n' sha256sum > FILES.sha256)
dotnet build tests -nologo -v q -c Release
