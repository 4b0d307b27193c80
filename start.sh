#!/bin/bash
# Starts the backend stand-in and the program under Xvfb on this machine. The program prints the
# page address to open in Chromium; verification codes are printed to bin/backend.log.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q
mkdir -p bin
python3 stubs/backend.py 8443 bin/backend > bin/backend.log 2>&1 &
trap "kill $!" EXIT
timeout 30 bash -c "until grep -q stand-in bin/backend.log; do sleep 0.2; done"
export QUANTUMVAULT_BACKEND=https://localhost:8443/production/ PATH=$PWD/stubs:$PATH
xvfb-run -a -s "-screen 0 1280x800x24" mono bin/Debug/net48/QuantumVault.exe
