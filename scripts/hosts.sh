#!/bin/bash
# Hosts for the tests and the example (run as root; idempotent, quick when already installed):
# installs pcscd + vsmartcard-vpcd (virtual readers "Virtual PCD 00 00" / "00 01") and opencryptoki,
# (re)starts pcscd, waits for both readers, then runs token.sh (PKCS#11 token) if present.
#   hosts.sh                 full setup
#   hosts.sh --pcscd [DIR]   only restart pcscd, optionally with reader.conf.d directory DIR
set -euo pipefail

PACKAGES="pcscd vsmartcard-vpcd libpcsclite-dev opencryptoki"

# vpcd listens on 35963 (0x8C7B) and 35964 (0x8C7C) once pcscd has created its two readers.
vpcd_listening() {
    grep -qs ":$1 [0-9A-F:]* 0A " /proc/net/tcp /proc/net/tcp6
}

start_pcscd() {
    local pid
    pid=$(tr -d "\0" 2>/dev/null < /run/pcscd/pcscd.pid || true)
    if [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null; then
        kill "$pid"
        for _ in $(seq 100); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    fi
    if [ -n "${1:-}" ]; then pcscd -c "$1"; else pcscd; fi
    if [ -z "${1:-}" ]; then
        for _ in $(seq 100); do
            if vpcd_listening 8C7B && vpcd_listening 8C7C; then sleep 0.5; return 0; fi
            sleep 0.1
        done
        echo "hosts.sh: vpcd readers did not appear" >&2
        return 1
    fi
    sleep 1
}

if [ "${1:-}" = "--pcscd" ]; then
    start_pcscd "${2:-}"
    exit 0
fi

installed=$(dpkg-query -W -f='${Status}\n' $PACKAGES 2>/dev/null | grep -c "install ok installed" || true)
if [ "$installed" -ne 4 ]; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update -qq
    apt-get install -y -qq --no-install-recommends $PACKAGES >/dev/null
fi

start_pcscd

if [ -f "$(dirname "$0")/token.sh" ]; then
    bash "$(dirname "$0")/token.sh"
fi
