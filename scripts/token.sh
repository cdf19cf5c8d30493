#!/bin/bash
# PKCS#11 host for the tests and the example (run as root, non-interactive; called by hosts.sh):
# installs opencryptoki if missing, names the software token's slot 3 after reader "Virtual PCD 00 00",
# wipes the token and (re)starts pkcsslotd, then initialises the token fresh (empty, no PIN failures):
# SO PIN 87654320, user PIN 12345678.
set -euo pipefail

CONF=/etc/opencryptoki/opencryptoki.conf
TOKDIR=/var/lib/opencryptoki/swtok
SLOT=3 DEFAULT_SO_PIN=87654321 SO_PIN=87654320 USER_PIN=12345678 READER="Virtual PCD 00 00"

if ! command -v pkcsslotd >/dev/null || [ ! -f "$CONF" ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq --no-install-recommends opencryptoki >/dev/null
fi

# Slot 3 (libpkcs11_sw.so): set (or replace) its description.
awk -v d="description = \"$READER\"" '
    /^slot[ \t]+/ { in3 = ($2 == "3") }
    in3 && /^[ \t]*description[ \t]*=/ { next }
    { print }
    in3 && /^[ \t]*stdll[ \t]*=/ { print d }
' "$CONF" > "$CONF.new" && mv "$CONF.new" "$CONF"

# Stop pkcsslotd, drop token data and its shared memory (login-failure counters), start again.
pid=$(pgrep -x pkcsslotd || true)
if [ -n "$pid" ]; then
    kill $pid
    for _ in $(seq 100); do pgrep -x pkcsslotd >/dev/null || break; sleep 0.1; done
fi
rm -rf "${TOKDIR:?}"/NVTOK.DAT "$TOKDIR"/MK_* "$TOKDIR"/TOK_OBJ/* /dev/shm/var.lib.opencryptoki.swtok
mkdir -p "$TOKDIR/TOK_OBJ"
chgrp -R pkcs11 "$TOKDIR" && chmod -R g+rwX "$TOKDIR"
pkcsslotd

# A wiped token has opencryptoki's default SO PIN 87654321, which C_SetPIN never sets again: initialise it
# with a label, give it the SO PIN (not the default, so that a test can change it and back), then the user PIN.
echo "SelleMex" | pkcsconf -c $SLOT -I -S $DEFAULT_SO_PIN >/dev/null
pkcsconf -c $SLOT -P -S $DEFAULT_SO_PIN -n $SO_PIN >/dev/null
pkcsconf -c $SLOT -u -S $SO_PIN -n $USER_PIN >/dev/null

# pkcsconf exits 0 on errors: check the token flags instead.
pkcsconf -c $SLOT -t | grep -q "|USER_PIN_INITIALIZED|.*|TOKEN_INITIALIZED|" || { echo "token.sh: token not initialised" >&2; exit 1; }
pkcsconf -s | grep -q "$READER" || { echo "token.sh: slot $SLOT description not set" >&2; exit 1; }
