#!/bin/bash
# Builds the site, starts the SQL Server stand-in, the Mono FastCGI server and nginx; stops them when stopped.
cd "$(dirname "$0")"
site=$PWD/src/ObveRia_New_Framework.Web
dotnet build -v q "$site" && dotnet build -v q stubs/SqlServer || exit 1
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$site/App_Data/FSysMainMenuIcon.sql" 1433 &
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD" -c nginx.conf &
wait
