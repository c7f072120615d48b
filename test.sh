#!/bin/bash
# Installs what a clean Debian machine lacks, builds everything and runs the tests.
set -e
cd "$(dirname "$0")"
need=""
for p in mono-devel libgdiplus xvfb xauth gcc libsqlite3-0; do
    dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
dotnet build All.slnx -nologo -v q
export MONO_IOMAP=all
set +e
xvfb-run -a -s "-screen 0 1024x768x24" mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe bin/Tests.dll -parallel none -noshadow | tee bin/test-output.txt
rc=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' bin/test-output.txt | tail -1 |
    awk '{ print ($1 - $3 - $4) " passed, " ($2 + $3) " failed, " $4 " skipped" }'
exit $rc
