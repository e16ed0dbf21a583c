#!/bin/bash
# Builds the Windows stand-in for Linux runs (never used on Windows): the Win32 API library
# (stubs/out/libwinapi.so), the Mono <dllmap> config beside norletro.exe, the stand-in installer
# (stubs/out/installer.exe) and RuntimeFiles/运行库离线包.zip.
# Usage: bash stubs/build.sh [output dir of norletro.exe, default bin/]
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=$(realpath -m "${1:-$here/../bin}")
mkdir -p "$here/out" "$out"
so=$here/out/libwinapi.so
gcc -shared -fPIC -O2 -o "$so" "$here/winapi.c"
map() {
    echo "  <dllmap dll=\"$1\">"
    for f in "${@:2}"; do echo "    <dllentry dll=\"$so\" name=\"$f\" target=\"$f\"/>"; done
    echo "  </dllmap>"
}
{
    echo '<?xml version="1.0" encoding="utf-8"?>'
    echo '<!-- Linux run only: maps the Windows API calls to the stand-in in stubs/winapi.c. -->'
    echo '<configuration>'
    echo '  <startup><supportedRuntime version="v4.0" sku=".NETFramework,Version=v4.8"/></startup>'
    map kernel32.dll GetWindowsDirectoryW SetDllDirectory
    map advapi32.dll RegOpenKeyEx RegQueryValueEx RegEnumKeyEx RegCloseKey
    map user32.dll ReleaseCapture SendMessage
    echo '</configuration>'
} > "$out/norletro.exe.config"
mcs -nologo -out:"$here/out/installer.exe" "$here/installer/Installer.cs"
python3 "$here/mkzip.py"
