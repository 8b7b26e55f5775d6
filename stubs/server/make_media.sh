#!/usr/bin/env bash
# Makes the media of the video server replacement's sample task (data/tasks/task_1001.json) with
# ffmpeg, into stubs/server/media/. Nothing here is committed; run it again to remake them.
set -e
cd "$(dirname "$0")"; mkdir -p media; cd media
ff() { ffmpeg -hide_banner -loglevel error -y "$@"; }
ff -f lavfi -i testsrc2=size=1280x720:rate=30:duration=3 -f lavfi -i sine=frequency=440:duration=3 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest clip_a.mp4
ff -f lavfi -i mandelbrot=size=720x1280:rate=25 -f lavfi -i sine=frequency=660:duration=3 -t 3 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest clip_b.mp4
ff -f lavfi -i smptebars=size=640x480:rate=30:duration=2 -c:v libx264 -pix_fmt yuv420p -an clip_c.mp4
ff -f lavfi -i "aevalsrc=0.3*sin(2*PI*(330+110*floor(mod(t\,2)))*t):s=44100:d=20" -c:a libmp3lame -b:a 128k music.mp3
ff -f lavfi -i "aevalsrc=0.5*sin(2*PI*220*t)*(0.6+0.4*sin(2*PI*3*t)):s=44100:d=3" -c:a aac voice.m4a
ff -f lavfi -i "sine=frequency=1200:duration=0.6" effect.wav
ff -f lavfi -i "gradients=size=1080x1920:c0=0x203060:c1=0x60A0D0:duration=1" -frames:v 1 background.jpg
ff -f lavfi -i "gradients=size=1080x1920:c0=0x802020:c1=0xF0C040:duration=1" -frames:v 1 cover.jpg
ls -l
