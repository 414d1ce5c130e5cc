#!/usr/bin/env bash
# Builds the program (with its native library) and the tests, then runs the tests. As root, they
# run in a network namespace of their own, where loopback is the only interface: the servers the
# tests start then listen on loopback alone, whatever address they bind.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/PelteVex.Tests
if [ "$(id -u)" = 0 ] && unshare -n true 2>/dev/null; then
  exec unshare -n sh -c 'ip link set lo up && dotnet test tests/PelteVex.Tests --no-build'
fi
exec dotnet test tests/PelteVex.Tests --no-build
