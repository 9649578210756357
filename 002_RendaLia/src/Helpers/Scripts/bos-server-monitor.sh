#!/bin/bash
# Server monitor, run by bos-server-monitor.service (OS/Systemd/Systemd.cs installs it as
# /opt/bos-server-monitor.sh). Every CHECK_INTERVAL seconds it asks the running server's
# /api/health on 127.0.0.1; after FAILURES_BEFORE_RESTART failed checks in a row it restarts
# the bos unit. The port is the HttpPort in Settings.json beside the server binary.
SERVER_DIR="${BOS_SERVER_DIR:-/opt/RendaLia}"
CHECK_INTERVAL=30
FAILURES_BEFORE_RESTART=3
# Time the server gets to come up after a (re)start before it is checked again.
START_GRACE=120

http_port() {
    local port
    port=$(grep -o '"HttpPort"[[:space:]]*:[[:space:]]*[0-9]*' "$SERVER_DIR/Settings.json" 2>/dev/null | grep -o '[0-9]*$')
    echo "${port:-80}"
}

healthy() {
    curl --silent --fail --max-time 10 "http://127.0.0.1:$(http_port)/api/health" | grep -q Healthy
}

failures=0
sleep "$START_GRACE"
while true; do
    # A unit that was stopped on purpose (an update, --init, a shutdown) is left alone.
    if ! systemctl is-active --quiet bos; then
        failures=0
    elif healthy; then
        failures=0
    else
        failures=$((failures + 1))
        echo "Health check failed ($failures of $FAILURES_BEFORE_RESTART)."
        if [ "$failures" -ge "$FAILURES_BEFORE_RESTART" ]; then
            echo "Restarting the bos unit."
            systemctl restart bos
            failures=0
            sleep "$START_GRACE"
        fi
    fi
    sleep "$CHECK_INTERVAL"
done
