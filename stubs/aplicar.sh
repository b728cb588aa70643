#!/usr/bin/env bash
# Stand-in for the DrareDor launcher's part around the real updater: installs the stand-in as
# 1.0.0 in a scratch folder, publishes and stages 1.0.1, starts the updater and writes go.txt
# (the manifest's hash) once started.txt appears. Prints the updater's exit code and the files.
set -eu
cd "$(dirname "$0")/.."
for v in 1.0.0 1.0.1; do dotnet build stubs/DrareDor.Substituto.csproj -p:Version=$v -v q -nologo >/dev/null; done
inst=$(mktemp -d); cp stubs/bin/1.0.0/* "$inst"
mono stubs/bin/1.0.1/DrareDor.exe --publish stubs/bin/1.0.1/DrareDor.exe stubs/ChaveAssinatura.xml > "$inst/manifest.json"
pasta=$(mono "$inst/DrareDor.exe" --stage "$inst/manifest.json" stubs/bin/1.0.1/DrareDor.exe)
mono src/bin/Debug/net472/DrareDor.Updater.exe --apply-update "$(basename "$pasta")" & updater=$!
while [ ! -e "$pasta/started.txt" ] && kill -0 $updater 2>/dev/null; do sleep 0.1; done
[ -e "$pasta/started.txt" ] && sha256sum stubs/bin/1.0.1/DrareDor.exe | cut -c1-64 | tr -d '\n' | tr a-f A-F > "$pasta/go.txt"
codigo=0; wait $updater || codigo=$?
echo "updater exit code: $codigo"; echo "install: $inst"; ls -l "$pasta"
