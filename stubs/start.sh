#!/usr/bin/env bash
# Stands in for installing and starting the Windows service LT_Dispatcher: builds it, creates the
# service key in Mono's registry when it is missing (as installing the service would), then runs
# ecarddispatcher.exe under mono-service in the foreground. SIGTERM to the pid in the lock file
# runs OnStop.
set -eu
cd "$(dirname "$0")/.."
dotnet build -nologo -v q src/ecarddispatcher.csproj
mkdir -p "${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/system/currentcontrolset/services/lt_dispatcher"
exec mono-service --no-daemon -l:"${LOCKFILE:-/tmp/LT_Dispatcher.lock}" src/bin/Debug/net48/ecarddispatcher.exe
