#!/usr/bin/env bash
# Mở launcher dưới Xvfb cùng các bản thay thế: nguồn tải mẫu (phục vụ qua HTTP ở 8180), máy chủ game
# (8160), dịch vụ ALLATEC ID (8170); client.json của stubs/ đặt cạnh exe. Tham số thêm chuyển cho launcher.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -v q -nologo TaldeVan.csproj >/dev/null
dotnet build -v q -nologo stubs/Tools >/dev/null
T=stubs/Tools/bin/Debug/net48/TaldeVan.Stubs.exe
EXE=bin/Debug/net48/TaldeVan.exe
NGUON=bin/nguon
[ -f "$NGUON/latest.json" ] || mono "$T" nguon "$NGUON" "${BAN:-100}" --web http://127.0.0.1:8160
cp stubs/client.json bin/Debug/net48/client.json
mono "$T" tinh "$NGUON" 8180 & p1=$!
mono "$T" game stubs/game 8160 & p2=$!
mono "$T" id 8170 & p3=$!
trap 'kill $p1 $p2 $p3 2>/dev/null' EXIT
sleep 1
xvfb-run -a -s "-screen 0 1920x1080x24" env MONO_IOMAP=all mono "$EXE" "$@"
