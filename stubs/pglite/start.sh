#!/usr/bin/env bash
# Starts PGlite (PostgreSQL with pgvector, in memory) as a PostgreSQL server on 127.0.0.1:PORT in
# the background, waits until the port answers and prints the server's process id (stop it with
# kill). Installs the packages of package-lock.json first when node_modules is missing.
# Usage: bash stubs/pglite/start.sh [PORT]   (default 5432)
set -euo pipefail
cd "$(dirname "$0")"
port="${1:-5432}"
log="${TMPDIR:-/tmp}/pglite-$port.log"
[ -d node_modules ] || npm ci --no-audit --no-fund >&2
node_modules/.bin/pglite-server --host=127.0.0.1 --port="$port" \
  --extensions=@electric-sql/pglite-pgvector:vector --max-connections=4 >"$log" 2>&1 </dev/null &
pid=$!
for _ in $(seq 120); do
  if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then echo "$pid"; exit 0; fi
  kill -0 "$pid" 2>/dev/null || { cat "$log" >&2; exit 1; }
  sleep 0.5
done
kill "$pid"; echo "pglite-server did not answer on port $port (log: $log)" >&2; exit 1
