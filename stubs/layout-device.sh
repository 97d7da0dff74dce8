#!/usr/bin/env bash
# Lays out a device folder for RevelService on Linux (see shared/PLATFORM.md): a real folder named
# 'C:\REVEL' holding Media, and beside it a link 'C:\REVEL\NAME' -> 'C:\REVEL/NAME' for each
# name the service uses, so that the paths it reads and the package it extracts agree.
# Usage: stubs/layout-device.sh FOLDER
set -euo pipefail
dir="${1:?usage: $0 FOLDER}"
mkdir -p "$dir/C:\\REVEL/Media"
for name in device.key jalnoza.xml Media timestamp affidavit.xml affidavittimestamp trace.log RevelPlayer.appref-ms; do
  ln -sfn "C:\\REVEL/$name" "$dir/C:\\REVEL\\$name"
done
# Mono's File.Exists is true for a dangling link: an empty timestamp stands for "no package yet".
touch "$dir/C:\\REVEL/timestamp"
