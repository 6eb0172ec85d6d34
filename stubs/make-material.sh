#!/usr/bin/env bash
# Generates the isolated test material in stubs/out (not tracked): the RSA test CA and the central
# server stand-in's certificate, the SSH grant key pair, the central SSH host's key and sshd config,
# the technician key, and the payload's ssh_config and known_hosts that point 203.0.113.10 at the
# central SSH host on 127.0.0.1:18722. Kept once made; delete stubs/out to make it anew.
set -euo pipefail
out="$(cd "$(dirname "$0")" && pwd)/out"
[ -f "$out/complete" ] && exit 0
rm -rf "$out"; mkdir -p "$out/OpenSSH"; cd "$out"
quiet() { "$@" 2>/dev/null; }
quiet openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 60 -subj "/CN=Talvazo isolated test CA" \
  -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign"
openssl x509 -in ca.crt -outform der -out ca.der
quiet openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=127.0.0.1"
quiet openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out server.crt -days 60 \
  -extfile <(printf 'subjectAltName=IP:127.0.0.1\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n')
quiet openssl req -x509 -newkey rsa:2048 -nodes -keyout grant.key -out grant.crt -days 60 -subj "/CN=Talvazo SSH grant"
openssl x509 -in grant.crt -outform der -out grant.der
# The tests sign grants of their own with this; Mono reads only the older PKCS#12 ciphers.
openssl pkcs12 -export -in grant.crt -inkey grant.key -out grant.pfx -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
ssh-keygen -q -t ed25519 -N "" -C central-host -f central_host_key
ssh-keygen -q -t ed25519 -N "" -C technician -f technician_key
echo "talvazo-central $(cat central_host_key.pub)" > OpenSSH/known_hosts
printf 'Host 203.0.113.10\n  HostName 127.0.0.1\n  Port 18722\n  HostKeyAlias talvazo-central\n' > OpenSSH/ssh_config
touch central_authorized_keys
cat > central_sshd_config <<CONFIG
ListenAddress 127.0.0.1
Port 18722
HostKey $out/central_host_key
AuthorizedKeysFile $out/central_authorized_keys
PidFile none
PasswordAuthentication no
KbdInteractiveAuthentication no
AllowTcpForwarding remote
GatewayPorts no
CONFIG
touch complete
