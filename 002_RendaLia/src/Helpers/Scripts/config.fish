# Fish shell settings for the device's "comfort" user; the server installs this file at every
# start (Program.Main), replacing ~/.config/fish/config.fish.
if status is-interactive
    set -g fish_greeting "RendaLia server. Status: systemctl status bos   Log: journalctl -u bos -f"
    abbr -a bos-status systemctl status bos bos-server-monitor
    abbr -a bos-log journalctl -u bos -f
    abbr -a bos-restart sudo systemctl restart bos
end
