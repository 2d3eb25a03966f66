#!/bin/bash
# Stands in for the Windows registry entry that the .NET Framework setup writes
# (HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full, value Release), which the installer
# (ReservasAmigosInstaller/src/InstallerBootstrap.cs) checks for .NET 4.8. Under Mono the registry is a file store:
# this writes the Release value of the newest .NET Framework version the installed Mono provides.
# The store is $MONO_REGISTRY_PATH when set, else /etc/mono/registry (needs root).
set -euo pipefail
mono=$(readlink -f "$(command -v mono)")
frameworks="$(dirname "$(dirname "$mono")")/lib/mono/xbuild-frameworks/.NETFramework"
newest=$(ls "$frameworks" | sed -n 's/^v\(4\.[0-9.]*\)$/\1/p' | sort -V | tail -n 1)
# Lowest Release value of each .NET Framework 4.5+ version, as the framework setup records it.
case "$newest" in
  4.8.1) release=533320 ;; 4.8) release=528040 ;; 4.7.2) release=461808 ;; 4.7.1) release=461308 ;;
  4.7) release=460798 ;; 4.6.2) release=394802 ;; 4.6.1) release=394254 ;; 4.6) release=393295 ;;
  4.5.2) release=379893 ;; 4.5.1) release=378675 ;; 4.5) release=378389 ;;
  *) echo "No .NET Framework 4.5+ profile found in $frameworks" >&2; exit 1 ;;
esac
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/net framework setup/ndp/v4/full"
mkdir -p "$key"
printf '<values>\n<value name="Release"\ntype="int">%s</value>\n</values>\n' "$release" > "$key/values.xml"
echo "Mono $(mono --version | sed -n '1s/.*version \([^ ]*\).*/\1/p') provides .NET Framework $newest: Release=$release in $key"
