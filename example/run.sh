#!/usr/bin/env bash
# Builds the stand-ins and the example, starts the service stand-in, runs the example under Mono
# with the given arguments (a licence key), and stops the service again.
set -eu
cd "$(dirname "$0")"
dotnet build -nologo -v q Example.csproj >&2
out=bin/Debug/net48
coproc service { exec "$out/velterex-service"; }
read -r _ <&"${service[0]}"   # it says so once it holds the service pipe
status=0
mono "$out/Example.exe" "$@" || status=$?
kill "$service_PID"
exit "$status"
