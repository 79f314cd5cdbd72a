#!/bin/sh
# Builds both programs, the stand-ins in stubs/ and the tests, then runs the tests under Mono with
# HOME at a scratch folder and the stand-ins on PATH and LD_LIBRARY_PATH. The setup needs an X
# display, so run this under xvfb-run where there is none.
set -e
cd "$(dirname "$0")"
dotnet build tests -c Release
scratch=$(mktemp -d)
trap 'rm -rf "$scratch"' EXIT
HOME=$scratch DOTNET_CLI_HOME=${DOTNET_CLI_HOME:-$HOME} PATH=$PWD/stubs/bin:$PATH \
LD_LIBRARY_PATH=$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH} \
    dotnet test tests -c Release --no-build
