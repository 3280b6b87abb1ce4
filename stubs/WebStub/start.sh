#!/usr/bin/env bash
# WebStub start script. WebStub is a stand-in for the remote servers SeldaVan calls (Scryfall, the decklist sites,
# cards.example, license.example, MPC Autofill, Google Drive), used for tries and tests.
#
#   eval "$(stubs/WebStub/start.sh)"          build if needed, start in the background on port 8877 (or $WEBSTUB_PORT),
#   eval "$(stubs/WebStub/start.sh 9000)"     or on another port (0 = any free port); if one already runs there, reuse it
#   stubs/WebStub/start.sh stop [PORT]        stop the one started for PORT
#
# Prints exactly three lines to stdout for the caller to eval:
#   export HTTPS_PROXY=http://127.0.0.1:PORT / export HTTP_PROXY=... / export SSL_CERT_FILE=<CA PEM>
# The PEM holds the stand-in's CA followed by the machine's usual CA bundle, and the proxy tunnels hosts it does not
# serve straight through, so package restores keep working with these settings. Set them before the program or the
# test run starts (.NET reads SSL_CERT_FILE at process start). Build output, messages and the request log go to
# $WEBSTUB_STATE_DIR (default ${TMPDIR:-/tmp}/seldavan-webstub/pPORT/webstub.log), never to stdout.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
cmd=start
if [[ "${1:-}" == stop ]]; then cmd=stop; shift; fi
port="${1:-${WEBSTUB_PORT:-8877}}"
dir="${WEBSTUB_STATE_DIR:-${TMPDIR:-/tmp}/seldavan-webstub}/p$port"
mkdir -p "$dir"
log="$dir/webstub.log"

running() { [[ -s "$dir/pid" ]] && kill -0 "$(cat "$dir/pid")" 2>/dev/null; }

if [[ $cmd == stop ]]; then
  if running; then kill "$(cat "$dir/pid")"; echo "WebStub on port $port stopped" >&2; else echo "no WebStub running for port $port" >&2; fi
  rm -f "$dir/pid" "$dir/port"
  exit 0
fi

if ! running; then
  rm -f "$dir/pid" "$dir/port"
  # Build quietly. A proxy left in the environment by an earlier, stopped stand-in must not break the restore.
  build_env=()
  for v in HTTPS_PROXY HTTP_PROXY https_proxy http_proxy; do
    [[ "${!v:-}" == http://127.0.0.1:* ]] && build_env+=(-u "$v")
  done
  if ! env "${build_env[@]}" dotnet build "$here/WebStub.csproj" -c Release -nologo -v q >"$dir/build.log" 2>&1; then
    echo "WebStub: build failed, see $dir/build.log" >&2
    tail -n 20 "$dir/build.log" >&2
    exit 1
  fi

  # The CA bundle the machine trusted before (not an earlier stand-in PEM), appended to ours.
  bundle="${SSL_CERT_FILE:-}"
  if [[ -z "$bundle" || ! -f "$bundle" ]] || grep -q "SeldaVan WebStub stand-in CA" "$bundle" 2>/dev/null; then
    bundle=/etc/ssl/certs/ca-certificates.crt
  fi

  nohup dotnet "$here/bin/Release/net10.0/WebStub.dll" --port "$port" --ca-pem "$dir/ca.pem" \
    --port-file "$dir/port" --pid-file "$dir/pid" --log "$log" --trust-bundle "$bundle" \
    </dev/null >>"$log" 2>&1 &

  for _ in $(seq 1 300); do
    [[ -s "$dir/port" ]] && break
    sleep 0.1
  done
  if [[ ! -s "$dir/port" ]]; then
    echo "WebStub did not start; last lines of $log:" >&2
    tail -n 20 "$log" >&2
    exit 1
  fi
fi

actual="$(tr -d '[:space:]' <"$dir/port")"
if ! (exec 3<>"/dev/tcp/127.0.0.1/$actual") 2>/dev/null; then
  echo "WebStub: nothing listens on 127.0.0.1:$actual (see $log)" >&2
  exit 1
fi

# NO_PROXY must not hide the served hosts; .NET and curl prefer the lower-case proxy variables.
for v in NO_PROXY no_proxy; do
  if [[ -n "${!v:-}" ]] && grep -Eq '(^|,)\s*\*|scryfall|cards\.example|license\.example|mpcfill|google\.com|archidekt|mtggoldfish|tappedout|cubecobra|deckstats|aetherhub|manastack|magic-ville' <<<"${!v}"; then
    echo "WebStub: warning: $v=${!v} hides some served hosts from the proxy; unset it" >&2
  fi
done
for v in https_proxy http_proxy; do
  if [[ -n "${!v:-}" && "${!v}" != "http://127.0.0.1:$actual" ]]; then
    echo "WebStub: warning: $v=${!v} is set and takes precedence over ${v^^}; unset it" >&2
  fi
done

echo "export HTTPS_PROXY=http://127.0.0.1:$actual"
echo "export HTTP_PROXY=http://127.0.0.1:$actual"
echo "export SSL_CERT_FILE=$dir/ca.pem"
