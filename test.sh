#!/usr/bin/env bash
# Builds the suite and runs every test project (net48 under Mono, a virtual display for Windows Forms).
set -euo pipefail
cd "$(dirname "$0")"
export PATH="$PWD/stubs/Opener:$PATH" MONO_IOMAP=all
dotnet build Callaro.slnx -nologo -v q -clp:ErrorsOnly
xvfb-run -a dotnet test Callaro.slnx --no-build -nologo -m:1
# LAN discovery multicasts: run it again only inside a private network namespace (lo alone, multicast routed over lo);
# the solution-wide run above skips it.
unshare --net sh -c 'ip link set lo up && ip link set lo multicast on && ip route add 224.0.0.0/4 dev lo &&
  CALLARO_PRIVATE_NET=1 dotnet test tests/Callaro.Discovery.Tests --no-build -nologo --logger "console;verbosity=detailed"'
