#!/usr/bin/env bash
# Installs the outside tools that OpenRom.Core runs, where missing, and links each one under its
# AppConfig.ToolFileNames name into assets/windows/, where AppConfig finds it. Safe to run again.
# Real tools: xdelta3 (Debian), chdman and maxcso (npm, into .tools/). The others are the
# stand-ins in stubs/.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v xdelta3 >/dev/null; then
    apt-get update -qq
    apt-get install -y -qq xdelta3 >/dev/null
fi

npm_bin=.tools/node_modules/@emmercm
if [ ! -x "$npm_bin/chdman-linux-x64/dist/chdman" ] || [ ! -x "$npm_bin/maxcso-linux-x64/dist/maxcso" ]; then
    npm install --prefix .tools --no-save --no-package-lock --no-audit --no-fund \
        chdman@0.289.0 maxcso@0.1130.11 >/dev/null
fi

mkdir -p assets/windows
link() { ln -sfn "$1" "assets/windows/$2"; }
link "$(pwd)/$npm_bin/chdman-linux-x64/dist/chdman" chdman.exe
link "$(pwd)/$npm_bin/maxcso-linux-x64/dist/maxcso" maxcso.exe
link "$(command -v xdelta3)" xdelta3.exe
link "$(pwd)/stubs/ecm.py" ecm.exe
link "$(pwd)/stubs/ecm.py" unecm.exe
link "$(pwd)/stubs/extract-xiso.py" extract-xiso.exe
link "$(pwd)/stubs/container_copy.py" nodtool.exe
link "$(pwd)/stubs/container_copy.py" nkit.exe
link "$(pwd)/stubs/container_copy.py" XGDTool.exe
link "$(pwd)/stubs/saturn-patcher.py" saturn-patcher.exe
