#!/bin/sh
# Makes two SoftHSM2 tokens (the smartcard's stand-in) in the folder $1, PIN 1234:
#   "cert": key and certificate as a certificate object, both CKA_ID 01 and label "doctor";
#   "data": key labelled "doctor" and its certificate only as a CKO_DATA object (label only),
#           with a second key "other" beside it.
# Then: SOFTHSM2_CONF=$1/softhsm2.conf, driver /usr/lib/softhsm/libsofthsm2.so.
set -e
mkdir -p "$1/tokens"
d=$(realpath "$1")
echo "directories.tokendir = $d/tokens" > "$d/softhsm2.conf"
export SOFTHSM2_CONF="$d/softhsm2.conf"

token() { # label, TCKN, full name
  softhsm2-util --init-token --free --label "$1" --so-pin 5678 --pin 1234 >/dev/null
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -utf8 -subj "/serialNumber=$2/CN=$3" \
    -keyout "$d/$1.key" -outform DER -out "$d/$1.der" 2>/dev/null
  softhsm2-util --import "$d/$1.key" --token "$1" --label doctor --id 01 --pin 1234 >/dev/null
}
token cert 12345678901 "Ayşe Yılmaz"
token data 98765432109 "Mehmet Demir"

tool="pkcs11-tool --module /usr/lib/softhsm/libsofthsm2.so --login --pin 1234"
$tool --token-label cert --write-object "$d/cert.der" --type cert --id 01 --label doctor >/dev/null
$tool --token-label data --write-object "$d/data.der" --type data --label doctor >/dev/null
softhsm2-util --import "$d/cert.key" --token data --label other --id 02 --pin 1234 >/dev/null
