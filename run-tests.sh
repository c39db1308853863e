#!/usr/bin/env bash
# Builds everything and runs all tests under Mono, with the forms on a virtual screen.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$(mktemp -d)"
dotnet build Tests/GalleVel.Tests.csproj -nologo -v quiet
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" Tests/bin/Debug/GalleVel.Tests.dll "$@"
