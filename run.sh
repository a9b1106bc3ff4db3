#!/usr/bin/env bash
# ./run.sh test: builds the agent and runs its tests.
# ./run.sh start [-show-thumbprint | -replace-certificate]: builds the agent and starts it here.
# Both install PowerShell (pwsh) into .tools when it is missing and put stubs/ on PSModulePath,
# where the IIS stand-in's WebAdministration module is found.
set -euo pipefail
cd "$(dirname "$0")"
[ -x .tools/pwsh ] || dotnet tool install --tool-path .tools PowerShell --version 7.6.10
export PATH="$PWD/.tools:$PATH" PSModulePath="$PWD/stubs${PSModulePath:+:$PSModulePath}"
# pwsh writes its errors without colour codes, as Windows PowerShell does.
export NO_COLOR=1
case "${1:-}" in
  test)
    dotnet test src/UnitTests ;;
  start)
    shift
    dotnet build src
    # Off Windows the agent's certificate lives in the CurrentUser store.
    cd src/bin/Debug/net10.0
    Kestrel__Endpoints__Grpc__Certificate__Location=CurrentUser exec dotnet lorneZa.dll "$@" ;;
  *)
    echo "usage: ./run.sh test | start [-show-thumbprint | -replace-certificate]" >&2
    exit 2 ;;
esac
