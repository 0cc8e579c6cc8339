#!/usr/bin/env bash
# Stand-in for the field computer itself (platform Viper Pro): lays out its file system in a
# folder for the programs to run in under Mono with MONO_IOMAP=all. Run as
#   stubs/device/prepare.sh DEVICE_FOLDER PORT
# after the build. It makes the folders, puts the stand-ins where the device has its programs
# (D:/Viper/Bin/zulu.exe, the package utility, /WINDOWS/Ping.exe) and, when missing, writes
# WirelessDNS.xml with every site at the server stand-in on http://127.0.0.1:PORT/. The programs
# run with libdevicepaths.so preloaded (devicepaths.c), so that '\' paths name these files.
set -eu
device=$1
port=$2
top=$(cd "$(dirname "$0")/../.." && pwd)
stub() { echo "$top/stubs/$1/bin/Debug/net48/$2"; }

mkdir -p "$device" /WINDOWS
cd "$device"
# Programs started together prepare one folder one after the other; the lock ends with this script.
exec 9> .prepare.lock
flock 9
mkdir -p D:/Viper/MailBox/Inbox D:/Viper/MailBox/Outbox D:/Viper/Wireless D:/Viper/RxMaps D:/Viper/package \
	"D:/Viper/Bin/File Transfer/temp" "D:/Viper/Bin/File Transfer/Wireless"

# zulu.exe, the field computer application, also makes GetPlatformID() return Viper Pro.
# Process.Start runs an executable file only.
install -m 755 "$(stub FieldComputer FieldComputer.exe)" D:/Viper/Bin/zulu.exe
install -m 644 "$(stub FieldComputer MessagingCE.dll)" D:/Viper/Bin/
install -m 755 "$(stub PackageUtility PackageUtility.exe)" "D:/Viper/Bin/File Transfer/Wireless/"
install -m 755 "$(stub Ping Ping.exe)" /WINDOWS/Ping.exe

dns=D:/Viper/Wireless/WirelessDNS.xml
if [ ! -f "$dns" ]; then
	{
		echo "<WirelessDNSNames>"
		for name in WIRELESS_VPN_SERVER WIRELESS_REMOTE_SERVICE WIRELESS_FILE_TRANSFER WIRELESS_SYSTEM_STATUS \
			WIRELESS_ICMP_STATUS WIRELESS_TELTETO_HOME WIRELESS_SMARTFARM_HOME WIRELESS_SITE_INFO WIRELESS_GOOGLE_HOME; do
			echo "  <site><name>$name</name><address>http://127.0.0.1:$port/</address><status>T</status></site>"
		done
		echo "</WirelessDNSNames>"
	} > "$dns"
fi
