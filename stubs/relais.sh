#!/usr/bin/env bash
# Runs COMMAND through Relais, the stand-in for the outside servers (Relais/Relais.cs):
#   bash stubs/relais.sh COMMAND...
# Makes its CA and certificate once, has Mono trust the CA, builds and starts Relais, runs COMMAND
# with https_proxy pointing at it, stops it and returns COMMAND's exit code.
# RELAIS_PORT: its port (8443); RELAIS_LIMITE: requests a minute per host, past which it answers 429 (none).
set -eu
ici=$(cd "$(dirname "$0")" && pwd)
port=${RELAIS_PORT:-8443}
# The CA stays in one folder for every checkout: cert-sync --user keeps only the CAs that it is last given.
cert=${XDG_CONFIG_HOME:-$HOME/.config}/coloriage-relais
if [ ! -f "$cert/relais.pfx" ]; then
    mkdir -p "$cert" && cd "$cert"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Relais CA $(date +%s%N)" -keyout ca.key -out ca.crt 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=Relais" -keyout relais.key -out relais.csr 2>/dev/null
    echo "subjectAltName=DNS:commons.wikimedia.org,DNS:api.openverse.org,DNS:upload.wikimedia.org,DNS:thumb.wikimedia.org,DNS:live.staticflickr.com,DNS:images.rawpixel.com" > ext
    openssl x509 -req -in relais.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile ext -out relais.crt 2>/dev/null
    openssl pkcs12 -export -in relais.crt -inkey relais.key -out relais.pfx -passout pass: \
        -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
    cd - >/dev/null
fi
cert-sync --user "$cert/ca.crt" >/dev/null
dotnet build "$ici/Relais" -nologo -v q -o "$ici/Relais/bin/sortie" >/dev/null
mono "$ici/Relais/bin/sortie/Relais.exe" "$port" "$ici/catalogue.tsv" "$cert/relais.pfx" "${RELAIS_LIMITE:-0}" &
relais=$!
trap 'kill $relais 2>/dev/null' EXIT
until (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; do kill -0 $relais; sleep 0.2; done
set +e
https_proxy=http://127.0.0.1:$port "$@"
