#!/bin/sh
# Builds the Windows API stand-ins, the programs and the tests into bin/, then runs the tests
# under Mono and Xvfb. "sh build.sh notest" only builds.
set -e
cd "$(dirname "$0")"
mkdir -p bin/runtime bin/path
cp stubs/powershell.exe bin/path/
cp stubs/explorer.exe bin/path/
gcc -shared -fPIC -O2 -Wall -o bin/libwinstub.so stubs/win/*.c -lX11 -lXtst -lGL -lhunspell -lpthread
mcs -nologo -out:bin/runtime/pythonw.exe stubs/pythonw.cs
cp bin/runtime/pythonw.exe 'bin/runtime\pythonw.exe'
cp stubs/step.js bin/runtime/
[ -d bin/runtime/node_modules/occt-import-js ] || npm install --prefix bin/runtime --no-save --no-package-lock occt-import-js@0.0.23 >/dev/null
dotnet build -nologo -v q RangerView/RangerView.csproj
dotnet build -nologo -v q RangerCapture/RangerCapture.csproj
dotnet build -nologo -v q Setup/Setup.csproj -p:Remover=true -p:BaseIntermediateOutputPath=obj/uninstall/
dotnet build -nologo -v q Setup/Setup.csproj
dotnet build -nologo -v q tests/Tests.csproj
[ "$1" = notest ] && exit 0
export PATH="$PWD/bin/path:$PATH"
export RANGER_FFMPEG="${RANGER_FFMPEG:-$(command -v ffmpeg)}"
# The tests install and remove: Mono's registry and the install folder go to a throwaway home.
console="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export HOME="$(mktemp -d)"
xvfb-run -a -s "-screen 0 1280x800x24" mono "$console" tests/bin/Tests.dll -parallel none -noshadow
