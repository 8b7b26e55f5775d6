#!/usr/bin/env bash
# Builds if needed and starts VideoSplicerClient.exe here: Mono under Xvfb (when no DISPLAY is set),
# with ffmpeg.exe beside the exe, a Windows fonts stand-in, the stand-ins of stubs/bin first on PATH,
# the video server replacement (stubs/server) on 127.0.0.1:${VS_SERVER_PORT:-8080} and, once
# stubs/hosts/setup.sh has run, the update, file and font host replacement on 127.0.0.1:443.
# `start.sh --test` runs the tests in the same surroundings instead.
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
BIN="$ROOT/bin/Debug/net48"
PORT=${VS_SERVER_PORT:-8080}

if [ ! -f "$BIN/VideoSplicerClient.exe" ] || [ -n "$(find "$ROOT/src" "$ROOT/stubs/WebView2" -newer "$BIN/VideoSplicerClient.exe" -name '*.cs' | head -1)" ]; then
  dotnet build "$ROOT/VideoSplicerClient.csproj" -nologo -v q
fi

# Api.FindFfmpeg looks for ffmpeg.exe beside the exe
ln -sf "$(command -v ffmpeg)" "$BIN/ffmpeg.exe"

# Windows fonts stand-in: %SystemRoot%\Fonts with the preset font files, linked to Noto CJK
mkdir -p "$BIN/SystemRoot/Fonts"
NOTO=/usr/share/fonts/opentype/noto
ln -sf $NOTO/NotoSansCJK-Regular.ttc "$BIN/SystemRoot/Fonts/msyh.ttc"
ln -sf $NOTO/NotoSansCJK-Bold.ttc "$BIN/SystemRoot/Fonts/simhei.ttf"
ln -sf $NOTO/NotoSerifCJK-Regular.ttc "$BIN/SystemRoot/Fonts/simkai.ttf"
ln -sf $NOTO/NotoSerifCJK-Regular.ttc "$BIN/SystemRoot/Fonts/simfang.ttf"
ln -sf $NOTO/NotoSerifCJK-Regular.ttc "$BIN/SystemRoot/Fonts/simsun.ttc"
export SystemRoot="$BIN/SystemRoot"

# the program's own settings file: only made when there is none yet
[ -f "$BIN/client.ini" ] || printf 'server=http://127.0.0.1:%s\n' "$PORT" > "$BIN/client.ini"

# true when something answers on 127.0.0.1:PORT
listening() { python3 -c "import socket, sys; socket.create_connection(('127.0.0.1', int(sys.argv[1])), 1)" "$1" 2>/dev/null; }
# serve PORT LOG SCRIPT ARGS...: starts a replacement unless its port answers, and waits until it does
serve() {
  local port=$1 log=$2; shift 2
  listening "$port" && return
  python3 "$@" >> "$log" 2>&1 &
  for i in $(seq 50); do listening "$port" && break; sleep 0.1; done
}

# video server replacement
serve "$PORT" "$BIN/server.log" "$ROOT/stubs/server/server.py" "$PORT"
# update, file and font host replacement, once stubs/hosts/setup.sh has made its certificate
if [ -f "$ROOT/stubs/hosts/ca/server.crt" ]; then serve 443 "$BIN/hosts.log" "$ROOT/stubs/hosts/server.py" 443; fi

export PATH="$ROOT/stubs/bin:$PATH"
export MONO_IOMAP=all
if [ "$1" = "--test" ]; then
  # the tests, in the same surroundings, under their own Xvfb
  shift
  exec xvfb-run -a -s "-screen 0 1280x800x24" dotnet test "$ROOT/tests/VideoSplicerClient.Tests" "$@"
fi
cd "$BIN"
if [ -z "$DISPLAY" ]; then
  # a tray host, so that the NotifyIcon can be seen and clicked
  exec xvfb-run -a -s "-screen 0 1280x800x24" bash -c 'trayer --edge bottom --align right --widthtype request --height 24 & exec mono VideoSplicerClient.exe "$@"' start "$@"
fi
exec mono VideoSplicerClient.exe "$@"
