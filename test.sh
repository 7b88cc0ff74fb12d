#!/usr/bin/env bash
# Builds every project of SoundHound.sln and runs the xunit tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SoundHound.sln -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow -parallel none "$@"
