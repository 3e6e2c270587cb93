#!/usr/bin/env bash
# ./run.sh test   sets up the database (MariaDB running, as its root), builds and runs the tests.
# ./run.sh start  runs the program's start (Main) against the integral Web API stand-in.
# Both start the stand-in stubs/IntegralApi for their run and stop it after.
set -e
cd "$(dirname "$0")"
dotnet build -v q stubs/IntegralApi
mono stubs/IntegralApi/bin/Debug/net48/IntegralApi.exe APP_KEY APP_SECRET &
trap "kill $!" EXIT
timeout 30 bash -c 'until echo > /dev/tcp/127.0.0.1/10087; do sleep 0.3; done' 2>/dev/null
if [ "$1" = test ]; then
  mariadb < src/TorvoZa.AliIntegral/AliIntegral.sql
  dotnet test tests/TorvoZa.AliIntegral.Tests
else
  dotnet build -v q src/TorvoZa.AliIntegral
  http_proxy=http://127.0.0.1:10087 mono src/TorvoZa.AliIntegral/bin/Debug/net48/TorvoZa.AliIntegral.exe
fi
