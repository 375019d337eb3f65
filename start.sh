#!/usr/bin/env bash
# Builds TorlaRia.exe and starts it as a service under mono-service; Settings.ini, crt.pfx, update/ and Log/ stay beside the exe.
# Stop it with: kill $(cat src/TorlaRia/bin/Release/net48/TorlaRia.lock)
set -e
cd "$(dirname "$0")"
dotnet build -c Release src/TorlaRia
dir=$PWD/src/TorlaRia/bin/Release/net48
if [ ! -f "$dir/crt.pfx" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -keyout "$dir/k.pem" -out "$dir/c.pem" -days 365 -subj /CN=localhost 2>/dev/null
    openssl pkcs12 -export -in "$dir/c.pem" -inkey "$dir/k.pem" -out "$dir/crt.pfx" -passout pass:CERTIFICATE_PASSWORD -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
    rm "$dir/k.pem" "$dir/c.pem"
fi
ln -sf /usr/lib/mono/4.5/mono-service.exe "$dir/mono-service.exe"
MONO_IOMAP=all LANG=tr_TR.UTF-8 nohup mono "$dir/mono-service.exe" -l:"$dir/TorlaRia.lock" "$dir/TorlaRia.exe" > "$dir/service.log" 2>&1 &
echo "TorlaRia started; stop it with: kill \$(cat $dir/TorlaRia.lock)"
