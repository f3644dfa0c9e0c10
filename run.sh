#!/bin/bash
# ./run.sh test                          install what is missing, build, start the local servers, run all tests, stop the servers
# ./run.sh example CONFIG.xml MESSAGE.xml  the same, but run the example instead of the tests
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel python3-aiosmtpd openssl
fi
dotnet build BelveNex.slnx

W=$PWD/.run
rm -rf "$W" && mkdir -p "$W"
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -addext subjectAltName=DNS:localhost,IP:127.0.0.1 -keyout "$W/key.pem" -out "$W/cert.pem" 2>/dev/null
# Mono reads only PKCS#12 files with the older ciphers
openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -in "$W/cert.pem" -inkey "$W/key.pem" -out "$W/client.pfx" -passout pass:secret

trap 'kill $(jobs -p) 2>/dev/null' EXIT
/usr/bin/python3 -m aiosmtpd -n -l localhost:2525 -c aiosmtpd.handlers.Mailbox "$W/mail" 2>"$W/smtp.log" &
/usr/bin/python3 -m aiosmtpd -n -l localhost:2526 --tlscert "$W/cert.pem" --tlskey "$W/key.pem" -c aiosmtpd.handlers.Mailbox "$W/tlsmail" 2>"$W/tlsmail.log" &
dotnet stubs/ExchangeServer/bin/Debug/net10.0/ExchangeServer.dll "$W/exchange" --urls "http://localhost:8080;https://localhost:443" \
	--Kestrel:Certificates:Default:Path="$W/cert.pem" --Kestrel:Certificates:Default:KeyPath="$W/key.pem" >"$W/exchange.log" &
for port in 2525 2526 8080 443; do
	timeout 60 bash -c "until (exec 3<>/dev/tcp/localhost/$port) 2>/dev/null; do sleep 0.5; done"
done

if [ "$1" = example ]; then
	mono examples/Send/bin/Debug/net48/Send.exe "$2" "$3"
else
	dotnet test BelveNex.slnx --no-build
fi
