#!/usr/bin/env bash
# Starts a program, or a stand-in, in the prepared device folder (run/device):
#   ./start.sh TransportManager
#   ./start.sh PackageManager
#   ./start.sh SellelinServer
#   ./start.sh FieldComputer [tm|pm NUMBER [TEXT]]
# SERVER_PORT (8085) is the server stand-in's port on 127.0.0.1; RUN_DIR (run) holds the device
# folder and the server's data.
set -eu
top=$(cd "$(dirname "$0")" && pwd)
run=${RUN_DIR:-$top/run}
port=${SERVER_PORT:-8085}
program=${1:?"usage: $0 TransportManager|PackageManager|SellelinServer|FieldComputer [ARGS]"}
shift

if [ ! -f "$top/stubs/bin/libdevicepaths.so" ]; then
	dotnet build "$top/FieldPrograms.sln" -v q --nologo
fi
"$top/stubs/device/prepare.sh" "$run/device" "$port"
cd "$run/device"
export MONO_IOMAP=all LD_PRELOAD=$top/stubs/bin/libdevicepaths.so

windowed() {
	if [ -n "${DISPLAY:-}" ]; then exec mono "$@"; else exec xvfb-run -a mono "$@"; fi
}
case "$program" in
	TransportManager) windowed "$top/CompactFrameworkTransportManager/bin/Debug/net48/TransportManager.exe" ;;
	PackageManager) windowed "$top/CompactFrameworkPackageManager/bin/Debug/net48/PackageManager.exe" ;;
	SellelinServer) exec mono "$top/stubs/SellelinServer/bin/Debug/net48/SellelinServer.exe" 127.0.0.1 "$port" "$run/server" ;;
	FieldComputer) exec mono D:/Viper/Bin/zulu.exe "$@" ;;
	*) echo "unknown program: $program" >&2; exit 2 ;;
esac
