#!/usr/bin/env bash
# Builds Evvalin, starts the stand-ins in stubs/ and runs Evvalin against them.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src -v q -nologo
config=src/bin/Debug/net48/Evvalin.exe.config
sed -i -e 's#<value>https://upload-service.example/</value>#<value>http://127.0.0.1:8750/</value>#' \
    -e 's#<value></value>#<value>http://127.0.0.1:8751</value>#' "$config"
source stubs/up
# MONO_IOMAP lets the Windows separator in CloudService's database path stand.
MONO_IOMAP=all mono src/bin/Debug/net48/Evvalin.exe
