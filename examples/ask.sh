#!/usr/bin/env bash
# Does Chrome's part for one request: writes the JSON given as the argument to SolviVan.exe's
# stdin behind its 4-byte little-endian length, started as Chrome starts it, and prints the JSON
# of the answer without its 4-byte header.
# Example: examples/ask.sh '{"op":"version"}'
set -euo pipefail
exe="$(dirname "$0")/../src/bin/Debug/net48/SolviVan.exe"
body="$1"
length=$(printf '%s' "$body" | wc -c)
header=$(printf '\\x%02x\\x%02x\\x%02x\\x%02x' $((length & 255)) $((length >> 8 & 255)) $((length >> 16 & 255)) $((length >> 24 & 255)))
{ printf "$header"; printf '%s' "$body"; } | mono "$exe" chrome-extension://aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/ | tail -c +5
echo
