#!/bin/bash
# Stand-in for the certificate authorities: openssl issues the certificates here, self-signed, that
# the real authorities would issue, and certmgr puts them into Mono's stores for the current user
# (under $HOME/.config/.mono, so a scratch HOME is a scratch store).
#   make-cert.sh SUBJECT [DAYS] [nokey]  a personal certificate, e.g. "/C=CZ/CN=Jan Novak/SN=Novak",
#                                        into the store My, with its private key unless "nokey";
#                                        DAYS -1 makes it expired; prints its serial number
#   make-cert.sh -tsa DIR                the timestamp authority's tsa.key and tsa.crt for
#                                        stubs/TsaServer, put into DIR and trusted in the store Trust
set -e
if [ "$1" = -tsa ]; then
  openssl genrsa -traditional -out "$2/tsa.key" 2048 2>/dev/null
  openssl req -x509 -key "$2/tsa.key" -out "$2/tsa.crt" -days 365 -subj "/C=CZ/CN=Razitko" \
    -addext "extendedKeyUsage=critical,timeStamping"
  certmgr -add -c Trust "$2/tsa.crt" >/dev/null
  exit
fi
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
# Mono drops a private key whose exponent or CRT numbers are shorter than their full length.
until openssl genrsa -traditional -out "$dir/cert.key" 2048 2>/dev/null && openssl asn1parse -in "$dir/cert.key" |
  awk -F: '{ n = length($NF) } NR == 5 && n != 512 || NR > 5 && n != 256 { short = 1 } END { exit short }'; do :; done
openssl req -new -key "$dir/cert.key" -out "$dir/cert.csr" -subj "$1"
openssl x509 -req -in "$dir/cert.csr" -signkey "$dir/cert.key" -days "${2:-365}" -out "$dir/cert.crt" 2>/dev/null
certmgr -add -c My "$dir/cert.crt" >/dev/null
if [ "$3" != nokey ]; then
  # Mono reads no PKCS#12 file in OpenSSL 3's default encryption.
  openssl pkcs12 -export -in "$dir/cert.crt" -inkey "$dir/cert.key" -passout pass:stub -out "$dir/cert.pfx" \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
  certmgr -importKey -c -p stub My "$dir/cert.pfx" >/dev/null
fi
openssl x509 -in "$dir/cert.crt" -noout -serial | cut -d= -f2
