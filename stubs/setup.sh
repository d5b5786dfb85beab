#!/usr/bin/env bash
# Installs what the build and tests need and lays out the tool folder the Android back end expects.
set -eu
cd "$(dirname "$0")/.."
if ! command -v dotnet >/dev/null; then echo "the .NET SDK 10 is needed" >&2; exit 1; fi
