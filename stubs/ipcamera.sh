#!/usr/bin/env bash
# Stand-in for an IP camera: serves a live test pattern (ffmpeg's testsrc, 640x480, 5 frames a
# second) as an MJPEG stream at http://127.0.0.1:PORT/cam.mjpg, one client at a time, until stopped.
# Usage: stubs/ipcamera.sh PORT
port=${1:?usage: stubs/ipcamera.sh PORT}
trap 'kill $! 2>/dev/null; wait $!; exit 0' TERM INT
while true; do
  ffmpeg -nostdin -loglevel error -re -f lavfi -i testsrc=size=640x480:rate=5 \
    -f mpjpeg -listen 1 "http://127.0.0.1:$port/cam.mjpg" &
  wait $! || sleep 0.2
done
