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
D=$(mktemp)
Xvfb -displayfd 3 -screen 0 1920x1080x24 -nolisten tcp 3>"$D" 2>/dev/null & px=$!
trap 'kill $p1 $p2 $p3 $px 2>/dev/null; rm -f "$D"' EXIT
sleep 1
while [ ! -s "$D" ]; do kill -0 $px; sleep 0.2; done
# Launcher mở trong nhóm tiến trình riêng; bản nó mở lại (sau cập nhật, sau đăng xuất) ở cùng nhóm,
# nên màn hình và các bản thay thế còn chạy tới khi nhóm không còn tiến trình nào.
DISPLAY=:$(cat "$D") MONO_IOMAP=all setsid mono "$EXE" "$@" & pl=$!
wait $pl || :
while kill -0 -- -$pl 2>/dev/null; do sleep 1; done
