#!/bin/sh
# Stand-in for starting the updater on a Windows machine: copies the built program and a
# sample machine (registry tree, install folders, installer stand-ins) to a new temp
# folder, so a run never changes the repository, and runs it under Mono with with-host.
# A registry tree of one's own can be given in HKLM_ROOT.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
build="$stubs/../src/bin/Debug/net48"
tmp=$(mktemp -d)
mkdir "$tmp/app"
cp -R "$build/." "$tmp/app/"
cp -R "$stubs/machine/setup/." "$tmp/app/"
cp -R "$stubs/machine/registry" "$stubs/machine/programs" "$tmp/"
find "$tmp/registry" -type f -exec sed -i "s|@MACHINE@|$tmp|g" {} +
echo "sample machine: $tmp"
cd "$tmp/app"
exec "$stubs/with-host" env HKLM_ROOT="${HKLM_ROOT:-$tmp/registry}" mono "$tmp/app/AutoUpdate.exe" "$@"
