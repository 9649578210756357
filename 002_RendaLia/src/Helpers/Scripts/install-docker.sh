#!/bin/bash
# Installs the container manager (Docker) from the distribution's own packages and starts it.
# Docker/DockerManager.cs runs it when Docker is missing, gives it 10 minutes, and then checks
# that Docker answers; a non-zero exit code means the installation failed.
set -e
if command -v apt-get >/dev/null 2>&1; then
    export DEBIAN_FRONTEND=noninteractive
    apt-get update
    apt-get install -y docker.io
elif command -v pacman >/dev/null 2>&1; then
    pacman -Sy --noconfirm docker
else
    echo "No supported package manager (apt-get or pacman) found." >&2
    exit 1
fi
systemctl enable --now docker
