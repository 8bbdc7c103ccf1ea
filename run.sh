#!/usr/bin/env bash
# bash run.sh test            installs what is missing, starts MariaDB with the VentureFleet schema
#                             and the SQL Server stand-in, builds, and runs the tests.
# bash run.sh start [devices] the same, then starts FindAndConnect with the Bluetooth stand-in's
#                             device file (stubs/InTheHand.Net/devices.txt when none is given).
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all

missing=""
for package in mono-complete xvfb mariadb-server; do
   dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
   apt-get update
   DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb < db/VentureFleet.sql

dotnet build -v q -nologo tests/FindAndConnect.Tests.csproj
dotnet build -v q -nologo stubs/SqlServer/SqlServer.csproj
pkill -f SqlServer.dll || true
nohup dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 >/tmp/sqlserver-stand-in.log 2>&1 &
until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do sleep 0.2; done

# Without a display, an Xvfb of its own: it takes the first free display, and -ac lets the
# local clients in without an xauth cookie.
if [ -z "$DISPLAY" ]; then
   exec 3< <(exec Xvfb -displayfd 1 -ac -nolisten tcp)
   trap "kill $!" EXIT
   read -r display <&3
   export DISPLAY=":$display"
fi

if [ "$1" = "start" ]; then
   export BLUETOOTH_DEVICES="$(realpath "${2:-stubs/InTheHand.Net/devices.txt}")"
   mono src/bin/Debug/net48/FindAndConnect.exe
else
   mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
      tests/bin/Debug/net48/FindAndConnect.Tests.dll -noshadow -parallel none
fi
