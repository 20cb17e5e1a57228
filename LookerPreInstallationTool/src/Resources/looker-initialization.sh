#!/bin/bash
# Run on the new server from the unpacked insights folder: loads LOOKER_ENV and restores the
# Docker volume backups, where the zip holds them.
set -e
cd "$(dirname "$0")"
source ./LOOKER_ENV
for archive in backup/workdir.tar backup/lookerfiles.tar; do
    if [ -f "$archive" ]; then
        tar xvf "$archive" --absolute-names
    fi
done
