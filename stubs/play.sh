#!/usr/bin/env bash
# Starts the stand-in game as one PC of the stand-in LAN: stubs/play.sh pc1|pc2 [GAME_FOLDER]
# The game folder (games/PC by default) gets BepInEx/plugins with the built plugin, and on its first
# start the UnboundLib and Rounds With Friends stand-ins; LOCALAPPDATA is its LocalAppData folder and
# the cmd.exe stand-in is on PATH. Commands are read from standard input (see the README).
set -e
here=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$here")
pc=${1:?usage: stubs/play.sh pc1|pc2 [GAME_FOLDER]}
game=$(realpath -m "${2:-$top/games/$pc}")
[ -n "$NOBUILD" ] || dotnet build "$top/RoundsLanPhoton.slnx" -v q -nologo >&2
out=bin/Debug/net10.0
plugins=$game/BepInEx/plugins
if [ ! -d "$plugins" ]; then
  mkdir -p "$plugins"
  cp "$here/UnboundLib/$out/UnboundLib.dll" "$here/RoundsWithFriends/$out/RoundsWithFriends.dll" "$plugins/"
fi
mkdir -p "$plugins/RoundsLanPhoton" "$game/LocalAppData"
cp -r "$top/src/$out/RoundsLanPhoton.dll" "$top/src/$out/luxon" "$plugins/RoundsLanPhoton/"
export LOCALAPPDATA=$game/LocalAppData PATH=$here/windows:$PATH
cd "$game"
exec "$here/lan.sh" "$pc" dotnet "$here/Game/$out/Assembly-CSharp.dll" "$game"
