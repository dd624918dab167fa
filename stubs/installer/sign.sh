#!/usr/bin/env bash
# Signs an installer (a PE .exe, such as bin/EvsaTixInstallerStub.exe) with Authenticode for tests:
# makes, once per DIR, a test root CA (DIR/ca.cer, DER), a code-signing certificate it issues and
# the CA's CRL (DIR/ca.crl, DER, with the authority key identifier Mono matches it by), then signs
# IN into OUT with osslsigncode. Verification.VerifyCert accepts OUT only where the root and its CRL
# are trusted in Mono's store of the user, e.g. in a private one:
#   mkdir -p CFG/.mono/certs/Trust && cp DIR/ca.cer DIR/ca.crl CFG/.mono/certs/Trust/
#   XDG_CONFIG_HOME=CFG mono bin/EvsaTixUpdater.exe service
# Usage: sign.sh DIR IN OUT
set -euo pipefail
dir=$1 in=$2 out=$3
mkdir -p "$dir"
cd "$dir"
if [ ! -f ca.cer ]; then
    cat > ca.cnf <<'EOF'
[ca]
default_ca = test_ca
[test_ca]
database = index.txt
crlnumber = crlnumber
default_md = sha256
default_crl_days = 2
crl_extensions = crl_ext
[crl_ext]
authorityKeyIdentifier = keyid:always
[v3_ca]
basicConstraints = critical,CA:TRUE
keyUsage = critical,keyCertSign,cRLSign
subjectKeyIdentifier = hash
[v3_sign]
basicConstraints = critical,CA:FALSE
keyUsage = critical,digitalSignature
extendedKeyUsage = codeSigning
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid
EOF
    : > index.txt
    echo 01 > crlnumber
    openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 2 -subj "/CN=EvsaTix Test Root" \
        -config ca.cnf -extensions v3_ca 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -keyout signer.key -out signer.csr -subj "/CN=EvsaTix Test Publisher" 2>/dev/null
    openssl x509 -req -in signer.csr -CA ca.pem -CAkey ca.key -set_serial 2 -days 2 -out signer.pem \
        -extfile ca.cnf -extensions v3_sign 2>/dev/null
    openssl ca -gencrl -config ca.cnf -keyfile ca.key -cert ca.pem -out ca.crl.pem 2>/dev/null
    openssl crl -in ca.crl.pem -outform DER -out ca.crl
    openssl x509 -in ca.pem -outform DER -out ca.cer
fi
cd - >/dev/null
rm -f "$out"
osslsigncode sign -certs "$dir/signer.pem" -key "$dir/signer.key" -n "EvsaTix test installer" -in "$in" -out "$out" >/dev/null
