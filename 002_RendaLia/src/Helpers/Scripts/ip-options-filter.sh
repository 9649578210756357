#!/bin/bash
# Firewall rule against CVE-2026-98432: drops every incoming IPv4 packet that carries IP options
# (a header longer than the plain 20 bytes, IHL != 5). OS/IPOptionsFilter.cs runs this script once
# per rule version and logs its last output line, so the rule is also installed to be applied at
# every boot (bos-ip-options-filter.service). Running it again replaces the rule, never doubles it.
# nftables is used where present, otherwise iptables' u32 match.
INSTALLED=/usr/local/sbin/bos-ip-options-filter
UNIT=/etc/systemd/system/bos-ip-options-filter.service

apply() {
    if command -v nft >/dev/null 2>&1; then
        nft delete table inet bos_ip_options 2>/dev/null
        nft -f - <<'RULES' || return 1
table inet bos_ip_options {
    chain prerouting {
        type filter hook prerouting priority -300;
        ip hdrlength != 5 drop
    }
}
RULES
        echo "applied with nftables"
    elif command -v iptables >/dev/null 2>&1; then
        MATCH=(-m u32 --u32 "0>>24&0x0F=6:15" -j DROP)
        iptables -t raw -C PREROUTING "${MATCH[@]}" 2>/dev/null || iptables -t raw -I PREROUTING "${MATCH[@]}" || return 1
        echo "applied with iptables"
    else
        echo "not applied: neither nft nor iptables is installed"
        return 1
    fi
}

if [ "$1" = "--boot" ]; then
    apply
    exit
fi

apply || exit 1
if [ -d /etc/systemd/system ]; then
    install -m 755 "$0" "$INSTALLED"
    printf '[Unit]\nDescription=Drop IPv4 packets carrying IP options (CVE-2026-98432)\nBefore=network-pre.target\nWants=network-pre.target\n\n[Service]\nType=oneshot\nExecStart=%s --boot\n\n[Install]\nWantedBy=multi-user.target\n' "$INSTALLED" > "$UNIT"
    systemctl enable bos-ip-options-filter >/dev/null 2>&1
    echo "applied now and at every boot"
else
    echo "applied until the next reboot (no systemd to apply it at boot)"
fi
