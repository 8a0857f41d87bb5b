#!/usr/bin/env bash
# Builds Lecteur Carte and the stand-in card reader (stubs/winscard), then either starts the program
# under Mono with the sample card in the reader, or, with "test", runs every test.
#   ./lecteurcarte.sh              start (on Xvfb when there is no display)
#   xvfb-run -a ./lecteurcarte.sh test
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o stubs/winscard/libwinscard.so stubs/winscard/winscard.c
if [ "${1:-}" = test ]; then exec dotnet test LecteurCarte.sln; fi
dotnet build LecteurCarte/LecteurCarte.csproj -nologo -v q
export LECTEURCARTE_CARTE="${LECTEURCARTE_CARTE-$PWD/stubs/carte-exemple.ddd}"
exe=LecteurCarte/bin/Debug/net48/LecteurCarte.exe
if [ -n "${DISPLAY:-}" ]; then exec mono "$exe"; else exec xvfb-run -a mono "$exe"; fi
