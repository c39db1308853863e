#!/usr/bin/env bash
# Builds everything and runs all tests under Mono, with the forms on a virtual screen.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$(mktemp -d)"
dotnet build Tests/GalleVel.Tests.csproj -nologo -v quiet
xvfb-run -a mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" Tests/bin/Debug/GalleVel.Tests.dll "$@"
