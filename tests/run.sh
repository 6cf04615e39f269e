#!/usr/bin/env bash
# Installs what the tests need (as root, on Debian), then runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq --no-install-recommends libfontconfig1 >/dev/null
dotnet test tests/LocalApp.Tests
