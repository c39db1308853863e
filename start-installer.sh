#!/usr/bin/env bash
# Builds the installer, registers a stand-in SSRS instance (name, version and folder may be
# given) and starts the installer under Mono on a virtual screen (or on $DISPLAY when set).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build GalleVelExtensionsInstaller/GalleVelExtensionsInstaller.csproj -nologo -v quiet
dotnet build stubs/SsrsSetup/SsrsSetup.csproj -nologo -v quiet
mono stubs/SsrsSetup/bin/Debug/SsrsSetup.exe "${1:-SQL2000}" "${2:-8.0.2039}" "${3:-/tmp/ssrs/${1:-SQL2000}}"
installer=GalleVelExtensionsInstaller/bin/Debug/GalleVel.Extensions.Installer.exe
if [ -n "${DISPLAY:-}" ]; then mono "$installer"; else xvfb-run -a mono "$installer"; fi
