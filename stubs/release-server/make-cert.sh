#!/bin/sh
# Stands in for the public TLS certificates of the GitHub hosts the companion calls
# (api.github.com, github.com, objects.githubusercontent.com, raw.githubusercontent.com):
# one self-signed certificate for all four, written to tls/, for serve.py to present and for
# this machine to trust with update-ca-certificates (README gives the steps).
set -eu
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/tls"
openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=RalteVik release-server stand-in" \
  -keyout "$here/tls/server.key" -out "$here/tls/server.crt" \
  -addext "subjectAltName=DNS:api.github.com,DNS:github.com,DNS:objects.githubusercontent.com,DNS:raw.githubusercontent.com" \
  -addext "basicConstraints=critical,CA:TRUE" -addext "extendedKeyUsage=serverAuth"
