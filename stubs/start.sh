#!/usr/bin/env bash
# Starts MailPopup under Mono on the current display with its stand-ins (stubs/setup.sh).
# Arguments pass on to the program, so --background starts it in the tray only. With UPDATE_FEED
# set to a newer version (for example UPDATE_FEED=1.1.0.0), stubs/release.sh publishes that version
# and the started build carries the feed that announces it.
set -euo pipefail
cd "$(dirname "$0")/.."
bash stubs/setup.sh
if [ -z "${UPDATE_FEED:-}" ]; then
  dotnet build src -c Release -nologo -v quiet
  exec mono src/bin/Release/net48/MailPopup.exe "$@"
fi
bash stubs/release.sh "$UPDATE_FEED"
app=$PWD/stubs/work/app
dotnet build src -c Release -nologo -v quiet -p:UpdateFeed="$PWD/stubs/work/feed.txt" -p:IntermediateOutputPath="$app/obj/" -o "$app"
exec mono "$app/MailPopup.exe" "$@"
