#!/usr/bin/env bash
# Starts the stand-in for the LMS and the data API on 127.0.0.1:5001, then the app on
# 127.0.0.1:5000; the stand-in stops when the app does.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs -nologo -v q
dotnet stubs/bin/Debug/net10.0/Fendetro.Reporter.Stubs.dll --urls http://127.0.0.1:5001 &
stub=$!
trap 'kill $stub 2>/dev/null || true' EXIT
dotnet run --project src/Fendetro.Reporter.App --urls http://127.0.0.1:5000
