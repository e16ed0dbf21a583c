#!/bin/bash
# Stand-in for the update server the Windows program asks (the code's fixed address is out of reach):
# serves on 127.0.0.1 a version.json in Updater's format whose url is a copy of the built bin/norletro.exe
# presented as version 1.0.0. Point the program at it with --update-test URL or update.check_url.
# Usage: bash stubs/update/serve.sh PORT [--old (version 0.0.1, not newer) | --bad-sha (wrong sha256)]
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:?port}
dir=$(mktemp -d /tmp/gamefix-update.XXXXXX)
cp "$here/../../bin/norletro.exe" "$dir/norletro.exe"
version=1.0.0; sha=$(sha256sum "$dir/norletro.exe" | cut -d' ' -f1)
[ "$2" = --old ] && version=0.0.1
[ "$2" = --bad-sha ] && sha=$(printf '0%.0s' {1..64})
cat > "$dir/version.json" <<JSON
{"version": "$version", "url": "http://127.0.0.1:$port/norletro.exe", "size": $(stat -c %s "$dir/norletro.exe"),
 "sha256": "$sha", "notes": "1. 更新通道演练版本。\n2. 下载后自动替换原程序。", "page": "http://127.0.0.1:$port/"}
JSON
echo "serving $dir as http://127.0.0.1:$port/version.json (version $version)"
exec python3 -m http.server --bind 127.0.0.1 "$port" --directory "$dir"
