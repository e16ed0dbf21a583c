#!/bin/bash
# Start command on Linux: runs norletro.exe under Mono against the Windows stand-in (stubs/). The
# stand-in Windows folder is copied to a scratch folder first, so installs into "the system folder"
# leave the repo alone. Build first (dotnet build runs stubs/build.sh). Starting Xvfb is not its job.
here=$(cd "$(dirname "$0")" && pwd)
win=$(mktemp -d /tmp/gamefix-windows.XXXXXX)
cp -r "$here/windows/." "$win"
export GAMEFIX_WINDIR=$win GAMEFIX_REGISTRY=$here/registry MONO_IOMAP=all PATH=$here/bin:$PATH
exec mono "$here/../bin/norletro.exe" "$@"
