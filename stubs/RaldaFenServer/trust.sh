# Sourced by the README's commands: makes the stand-in service's certificate (never committed) and has
# .NET trust it. SSL_CERT_FILE replaces the system's list, so it holds the system's CAs plus this one.
dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/cert"
mkdir -p "$dir"
openssl x509 -checkend 86400 -noout -in "$dir/cert.pem" >/dev/null 2>&1 ||
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
cat /etc/ssl/certs/ca-certificates.crt "$dir/cert.pem" > "$dir/bundle.pem"
export RALDAFEN_CERT="$dir/cert.pem" RALDAFEN_KEY="$dir/key.pem" SSL_CERT_FILE="$dir/bundle.pem"
