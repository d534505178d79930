#!/bin/sh
# Builds the stand-in (neostub.c) as NeoHidToVolumeGuid.dll into the folder given, beside the Mono
# config files that route hid.dll, setupapi.dll and kernel32.dll to it.
set -e
out=$(cd "$1" && pwd)
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o "$out/NeoHidToVolumeGuid.dll" neostub.c -lpthread
cp HIDXpress.dll.config DetectBranoRenHID.exe.config "$out/"
