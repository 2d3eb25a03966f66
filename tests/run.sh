#!/usr/bin/env bash
# The README's test command: builds the app and its installer, installs the npm package of the
# shared configuration stand-in, then runs every self-test switch and the installer test.
# Extra arguments name switches to run alone (see tests/run-self-tests.sh).
cd "$(dirname "$0")/.." || exit 2
dotnet build ReservasAmigosInstaller/ReservasAmigosInstaller.csproj -nologo -clp:ErrorsOnly || exit 2
[ -d stubs/node_modules/better-sqlite3 ] || npm ci --prefix stubs --nodedir=/usr --no-audit --no-fund || exit 2
bash tests/run-self-tests.sh ReservasLocal/bin/Debug "$@"
