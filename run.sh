#!/usr/bin/env bash
# Installs Mono and Azurite where they are missing, starts Azurite's blob service on 127.0.0.1:10000
# where nothing listens there, and stops it again at the end.
#   bash run.sh test                      builds the solution and runs all the tests
#   bash run.sh example container/blob    builds and starts the example on that blob
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v mono >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
if ! command -v azurite-blob >/dev/null; then
  npm install -g azurite@3.37.0
fi
if ! (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null; then
  azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --inMemoryPersistence --disableTelemetry --silent &
  trap "kill $! 2>/dev/null" EXIT
  for _ in $(seq 60); do
    (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null && break
    sleep 0.5
  done
fi

case "${1:-}" in
  test)
    dotnet test WelvaLix.AzureLeaseBlobActivityLibrary.slnx ;;
  example)
    dotnet build example -v quiet -nologo
    mono example/bin/Debug/net48/WelvaLix.AzureLeaseBlobActivityLibrary.Example.exe "${@:2}" ;;
  *)
    echo "usage: bash run.sh test | bash run.sh example container/blob" >&2
    exit 2 ;;
esac
