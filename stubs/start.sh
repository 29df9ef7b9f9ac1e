#!/usr/bin/env bash
# Starts MailPopup under Mono on the current display with its stand-ins (stubs/setup.sh).
# Arguments pass on to the program, so --background starts it in the tray only.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/setup.sh
dotnet build src -c Release -nologo -v quiet
exec mono src/bin/Release/net48/MailPopup.exe "$@"
