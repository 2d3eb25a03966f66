#!/bin/bash
# Runs the built installer with /S /TESTMODE /D=<.local-work folder>, then starts the installed
# ReservasAmigos.exe with --native-check in a new data folder. Prints one result line; exit 0 = passed.
# Usage: tests/installer-test.sh [installer.exe]  (default: ReservasAmigosInstaller/bin/Debug/ReservasAmigosInstaller.exe)
cd "$(dirname "$0")/.." || exit 1
installer=$(readlink -f "${1:-ReservasAmigosInstaller/bin/Debug/ReservasAmigosInstaller.exe}")
work=$PWD/.local-work/installer-test
rm -rf "$work" && mkdir -p "$work"
# A registry store of its own, filled by the stubs/ script, so the run does not depend on /etc/mono.
export MONO_REGISTRY_PATH=$work/registry
bash stubs/register-netfx48.sh >/dev/null || { echo "FAIL installer: stubs/register-netfx48.sh"; exit 1; }
timeout 300 mono "$installer" /S /TESTMODE "/D=$work/root"; code=$?
exe=$(ls "$work"/root/versions/*/ReservasAmigos.exe 2>/dev/null)
left=$(ls -d "$work"/root/.stage-* "$work"/.reservas-installer-* 2>/dev/null)
[ $code -eq 0 ] && [ -n "$exe" ] && [ -z "$left" ] || { echo "FAIL installer: exit $code, installed '${exe}', left '${left}'"; exit 1; }
timeout 300 mono "$exe" --native-check --data-dir "$work/data" && [ -s "$work/data/native-check.json" ] \
  || { echo "FAIL installer: --native-check of ${exe#$PWD/}"; exit 1; }
echo "PASS installer: ${exe#$PWD/} $(sed "1s/^\xEF\xBB\xBF//" "$work/data/native-check.json")"
