#!/usr/bin/env bash
# Installs what the tests need (as root, on Debian), starts a display and the cloud stand-in,
# runs every test, then stops what it started.
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq --no-install-recommends xvfb curl libfontconfig1 libx11-6 libice6 libsm6 >/dev/null

# The link tests start the program itself, which needs a display.
Xvfb :98 -screen 0 1280x800x24 >/dev/null 2>&1 &
XVFB_PID=$!
export DISPLAY=:98
source stubs/Cloud/start.sh
trap 'kill $CLOUD_PID $XVFB_PID 2>/dev/null || true' EXIT

dotnet test tests/LocalApp.Tests
