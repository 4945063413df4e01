#!/usr/bin/env bash
# Builds the suite and runs every test project (net48 under Mono, a virtual display for Windows Forms).
set -euo pipefail
cd "$(dirname "$0")"
export PATH="$PWD/stubs/Opener:$PATH" MONO_IOMAP=all
dotnet build Callaro.slnx -nologo -v q -clp:ErrorsOnly
xvfb-run -a dotnet test Callaro.slnx --no-build -nologo
