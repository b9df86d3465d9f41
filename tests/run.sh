#!/usr/bin/env bash
# Build rồi chạy bộ thử dưới Mono (xunit.console 2.9.3) và Xvfb; in thêm dòng "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build -nologo -v q tests/TaldeVan.Tests || exit 1
D=tests/TaldeVan.Tests/bin/Debug/net48
GOI=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
X="$GOI/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
xvfb-run -a -s "-screen 0 1920x1080x24" env MONO_IOMAP=all mono "$X" "$D/TaldeVan.Tests.dll" -noshadow -parallel none "$@" | tee "$D/ket_qua.txt"
rc=${PIPESTATUS[0]}
# Dòng tổng của xunit: "Total: 9, Errors: 0, Failed: 1, Skipped: 0, Time: …"
awk -F'[:,]' '/Total: [0-9]+, Errors/ { t=$2+0; e=$4+0; f=$6+0; s=$8+0; printf "%d passed, %d failed, %d skipped\n", t-e-f-s, f+e, s }' "$D/ket_qua.txt"
exit $rc
