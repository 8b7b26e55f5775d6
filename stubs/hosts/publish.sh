#!/usr/bin/env bash
# Publishes files on the update, file and font host replacement (stubs/hosts/www) and writes
# updates/client/latest.json from them, with their SHA-256:
#   publish.sh APP_VERSION APP FFMPEG_VERSION [FONT_FILE...]
# APP is the program package: a zip, or a folder (such as the build output) whose .exe, .dll and
# .config files are zipped here, or "-" to leave the entry out. ffmpeg.exe is FfmpegLauncher.cs
# built with mcs (FFMPEG_VERSION "-" leaves it out). Fonts go to cdn.example/fonts/.
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
WWW="$HERE/www"
mkdir -p "$WWW/updates/client" "$WWW/ffmpeg" "$WWW/fonts"
[ $# -ge 3 ] || { sed -n 4p "$0"; exit 2; }
app_version=$1; app=$2; ffmpeg_version=$3; shift 3
app_url=; app_sha=; ffmpeg_url=; ffmpeg_sha=
if [ "$app" != "-" ]; then
  app_zip="$WWW/updates/client/client-$app_version.zip"
  rm -f "$app_zip"
  if [ -d "$app" ]; then (cd "$app" && python3 -m zipfile -c "$app_zip" $(ls *.exe *.dll *.config | grep -v '^ffmpeg')); else cp "$app" "$app_zip"; fi
  app_url="https://updates.vendor.example/updates/client/client-$app_version.zip"
  app_sha=$(sha256sum "$app_zip" | cut -d' ' -f1)
fi
if [ "$ffmpeg_version" != "-" ]; then
  mcs -nologo -out:"$WWW/ffmpeg/ffmpeg-$ffmpeg_version.exe" "$HERE/FfmpegLauncher.cs"
  ffmpeg_url="https://media-bucket.storage.example/ffmpeg/ffmpeg-$ffmpeg_version.exe"
  ffmpeg_sha=$(sha256sum "$WWW/ffmpeg/ffmpeg-$ffmpeg_version.exe" | cut -d' ' -f1)
fi
for f in "$@"; do cp -L "$f" "$WWW/fonts/"; done
cat > "$WWW/updates/client/latest.json" <<JSON
{"app_version": "$app_version", "app_url": "$app_url", "app_sha256": "$app_sha",
 "ffmpeg_version": "$ffmpeg_version", "ffmpeg_url": "$ffmpeg_url", "ffmpeg_sha256": "$ffmpeg_sha"}
JSON
cat "$WWW/updates/client/latest.json"
