#!/bin/bash
# Starts the example host: builds it if needed, gives Mono a copy of its configuration without the System.Web.Entity
# line (Debian's Mono lacks that assembly, which its machine web.config names) and runs the host on
# http://127.0.0.1:${ZALVETRA_PORT:-8080}/ until stopped (Ctrl+C).
set -e
cd "$(dirname "$0")/.."
OUT=example/bin/${ZBUILD:+$ZBUILD/}Debug/net48
if [ "${ZALVETRA_NO_BUILD:-}" != "1" ]; then
  dotnet build example/Example.csproj -nologo -v q -clp:NoSummary >&2
fi
CFG=example/run/${ZBUILD:+$ZBUILD/}etc
rm -rf "$CFG" && mkdir -p "$CFG"
cp -r /etc/mono "$CFG/"
sed -i '/System.Web.Entity/d' "$CFG/mono/4.5/web.config"
export MONO_CFG_DIR="$PWD/$CFG"
exec mono --debug "$OUT/Example.exe" "$@"
