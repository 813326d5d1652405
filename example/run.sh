#!/usr/bin/env bash
# Builds the Java example with javac and runs it against libPowershellData.so.
# POWERSHELLDATA_LIB_DIR overrides the directory of libPowershellData.so and PowershellData.dll
# (default: the PowershellData build output). EXCHANGE_STANDIN_DATA names the stand-in's data file;
# by default a fresh copy of example/org.json in java/out, since Set- cmdlets write to it.
# Arguments go to Example: [server [snap-in]].
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
repo="$(dirname "$here")"
libdir="${POWERSHELLDATA_LIB_DIR:-$repo/bin/Debug/net10.0}"
out="$here/java/out"

mapfile -t sources < <(find "$here/java/com" -name '*.java')
mkdir -p "$out"
javac -d "$out" "${sources[@]}"

export PSModulePath="$repo/stubs/Modules"
if [ -z "${EXCHANGE_STANDIN_DATA:-}" ]; then
    cp "$here/org.json" "$out/org.json"
    export EXCHANGE_STANDIN_DATA="$out/org.json"
fi
exec java -Djava.library.path="$libdir" -cp "$out" \
    com.welrerel.erp.server.datacollection.Example "$@"
