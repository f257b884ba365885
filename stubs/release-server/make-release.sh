#!/bin/sh
# Stands in for publishing release v<version> on GitHub: builds, under www/<host>/<path>, what
# api.github.com and github.com would serve for JalleTec/raltevik-releases — the latest-release
# JSON, the Linux AppImage asset and its detached signature, made with the project's private
# release key (release-key.pem, which lies in this folder only).
# Usage: make-release.sh <version> [file]   (no file: a small script that says it is the new build)
set -eu
here=$(cd "$(dirname "$0")" && pwd)
ver=$1
repo=JalleTec/raltevik-releases
asset=RalteVik-$ver-x86_64.AppImage
dl=$here/www/github.com/$repo/releases/download/v$ver
api=$here/www/api.github.com/repos/$repo/releases
mkdir -p "$dl" "$api"
if [ $# -ge 2 ]; then
  cp "$2" "$dl/$asset"
else
  printf '#!/bin/sh\necho "RalteVik Companion %s (stand-in build)"\n' "$ver" > "$dl/$asset"
fi
chmod +x "$dl/$asset"
openssl dgst -sha256 -sign "$here/release-key.pem" -out "$dl/$asset.sig" "$dl/$asset"
url=https://github.com/$repo/releases/download/v$ver
cat > "$api/latest" <<JSON
{"tag_name": "v$ver", "name": "v$ver", "draft": false, "prerelease": false,
 "assets": [{"name": "$asset", "browser_download_url": "$url/$asset"},
            {"name": "$asset.sig", "browser_download_url": "$url/$asset.sig"}]}
JSON
echo "release v$ver: $api/latest"
