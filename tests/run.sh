#!/usr/bin/env bash
# Builds the stand-ins, the program and its tests, and runs the tests under Mono and Xvfb
# against the stand-ins, with an empty bundle folder of their own.
set -eo pipefail
here="$(cd "$(dirname "$0")/.." && pwd)"
bash "$here/stubs/build.sh"
dotnet build "$here/tests" -c Release -nologo -v q -clp:ErrorsOnly
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
export LD_LIBRARY_PATH="$here/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export XDG_CONFIG_HOME="$(mktemp -d)"
trap 'rm -rf "$XDG_CONFIG_HOME"' EXIT
status=0
xvfb-run -a -s "-screen 0 1280x1024x24" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  "$here/tests/bin/Release/net48/DIYPre_ConfigTool.Tests.dll" -noappdomain -parallel none | tee "$XDG_CONFIG_HOME/out" || status=$?
# The closing line in the plain form: N passed, N failed.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$XDG_CONFIG_HOME/out" |
  while read -r total errors failed skipped; do
    echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
  done
exit "$status"
