#!/bin/sh
# Builds the library, the sign-in stand-in and the tests, then runs all tests under Mono
# inside a private network namespace, where the broadcast to 255.255.255.255 stays on loopback.
set -e
cd "$(dirname "$0")"
dotnet build tests/MSWComms.Tests
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
cd tests/MSWComms.Tests/bin/Debug/net48
MONO_IOMAP=all unshare -n sh -c "ip link set lo up && ip route add default dev lo src 127.0.0.1 && \
    mono ${packages}xunit.runner.console/2.9.3/tools/net472/xunit.console.exe MSWComms.Tests.dll -noshadow -parallel none"
