#!/usr/bin/env bash
# Stand-in for the release side, which is outside this project. It prepares the stand-ins in
# stubs/out: a stand-in root with its CRL, a certificate for downloads.example, code-signing
# certificates for "Jamie Sample" and for another name, the stand-in setup signed by each, and
# latest.json. It trusts the root in Mono's stores, maps downloads.example to this machine, starts
# stubs/server.py, runs the command it is given and stops the server again.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
out=$stubs/out
exe=Artefact-Setup-1.0.0.exe
win=$out/www/desk/artefact/win

# issue NAME SUBJECT EXTENSIONS: a key and a certificate from the stand-in root.
issue() {
    openssl req -newkey rsa:2048 -nodes -subj "$2" -config ca.cnf -keyout "$1.key" -out "$1.csr"
    openssl x509 -req -in "$1.csr" -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 -sha256 \
        -extfile ca.cnf -extensions "$3" -out "$1.crt"
}

prepare() {
    cat > ca.cnf <<EOF
[req]
distinguished_name = dn
[dn]
[ca]
default_ca = root
[root]
database = index.txt
crlnumber = crlnumber
default_md = sha256
default_crl_days = 30
crl_extensions = crl_ext
[crl_ext]
authorityKeyIdentifier = keyid:always
[root_ext]
basicConstraints = critical, CA:true
keyUsage = critical, keyCertSign, cRLSign
subjectKeyIdentifier = hash
[server_ext]
subjectAltName = DNS:downloads.example
extendedKeyUsage = serverAuth
[sign_ext]
extendedKeyUsage = codeSigning
EOF
    touch index.txt
    echo 01 > crlnumber
    # A new name for each root, so Mono never pairs it with the CRL of an earlier one.
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Stand-in root $(date +%s%N)" \
        -config ca.cnf -extensions root_ext -keyout ca.key -out ca.crt
    openssl ca -gencrl -config ca.cnf -keyfile ca.key -cert ca.crt -out ca.crl.pem
    openssl crl -in ca.crl.pem -outform DER -out ca.crl
    issue server /CN=downloads.example server_ext
    issue publisher "/CN=Jamie Sample" sign_ext
    issue other "/CN=Someone Else" sign_ext
    cert-sync --user ca.crt
    certmgr -add -c Trust ca.crt
    certmgr -add -crl CA ca.crl
    grep -q '^127\.0\.0\.1 downloads\.example$' /etc/hosts || echo '127.0.0.1 downloads.example' >> /etc/hosts
    mcs -out:unsigned.exe "$stubs/Setup.cs"
    osslsigncode sign -certs publisher.crt -key publisher.key -h sha256 -in unsigned.exe -out "$win/$exe"
    osslsigncode sign -certs other.crt -key other.key -h sha256 -in unsigned.exe -out other.exe
    cat > "$win/latest.json" <<EOF
{"product": "Artefact", "brand": "artefact", "version": "1.0.0", "platform": "win", "exe": "$exe",
 "url": "https://downloads.example/desk/artefact/win/$exe",
 "sha256": "$(sha256sum "$win/$exe" | cut -d' ' -f1)", "size": $(stat -c %s "$win/$exe")}
EOF
}

rm -rf "$out"
mkdir -p "$win"
(cd "$out" && prepare) > "$out/prepare.log" 2>&1 || { cat "$out/prepare.log"; exit 1; }
python3 "$stubs/server.py" "$out/www" "$out/server.crt" "$out/server.key" 2> "$out/server.log" &
trap 'kill $!' EXIT
for i in $(seq 50); do
    (echo > /dev/tcp/127.0.0.1/443) 2>/dev/null && break
    sleep 0.1
done
"$@"
