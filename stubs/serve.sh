#!/usr/bin/env bash
# Starts the local stand-ins of the Cosmos DB service and the mail server, exports the app's
# settings for them, runs the command it is given, and stops what it started.
#   stubs/serve.sh COMMAND...
# Their data live in $STUBS_DATA (default: .stubdata/ at the top of the checkout):
# cosmosdb.json holds the documents, mails/ one .eml file a mail received. COSMOS_SEED names
# files of prepared documents (colon-separated) that the Cosmos DB stand-in puts in place at start.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
export STUBS_DATA="${STUBS_DATA:-$(dirname "$stubs")/.stubdata}"
mkdir -p "$STUBS_DATA/mails"

for dir in cosmosdb smtp; do
  [ -d "$stubs/$dir/node_modules" ] || (cd "$stubs/$dir" && npm ci --no-audit --no-fund --silent)
done

# A self-signed certificate for localhost, trusted by the machine (.NET requires it for HTTPS and
# STARTTLS). Made at setup, never committed.
certs="$STUBS_DATA/certs"
trusted=/usr/local/share/ca-certificates/cuentasclaras-local.crt
if [ ! -f "$certs/cert.pem" ] || ! cmp -s "$certs/cert.pem" "$trusted"; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout "$certs/key.pem" -out "$certs/cert.pem" 2>/dev/null
  cp "$certs/cert.pem" "$trusted"
  update-ca-certificates >/dev/null 2>&1
fi

free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
cosmos_port=$(free_port)
smtp_port=$(free_port)

node "$stubs/cosmosdb/server.js" --port "$cosmos_port" --data "$STUBS_DATA/cosmosdb.json" \
  --cert "$certs/cert.pem" --key "$certs/key.pem" --seed "${COSMOS_SEED:-}" > "$STUBS_DATA/cosmosdb.log" 2>&1 &
pids=($!)
node "$stubs/smtp/server.js" --port "$smtp_port" --mails "$STUBS_DATA/mails" \
  --cert "$certs/cert.pem" --key "$certs/key.pem" > "$STUBS_DATA/smtp.log" 2>&1 &
pids+=($!)
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

for port in "$cosmos_port" "$smtp_port"; do
  for _ in $(seq 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.1
  done
done

# Any base64 key will do: the stand-in does not check keys.
export COSMOS_ENDPOINT="https://localhost:$cosmos_port/"
export COSMOS_READ_KEY="$(printf 'local-read-key' | base64)"
export COSMOS_WRITE_KEY="$(printf 'local-write-key' | base64)"
export SMTP_HOST=localhost
export SMTP_PORT="$smtp_port"

"$@"
