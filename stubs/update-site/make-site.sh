#!/usr/bin/env bash
# Stand-in for the download site: builds <site>/Linux/<arch>/latest/{version.txt,update.zip}
# from a version and a few files. Serve it with serve.sh.
# usage: make-site.sh SITE_FOLDER VERSION FILE...
set -euo pipefail
site="$1"; version="$2"; shift 2
case "$(uname -m)" in aarch64|arm64) arch=arm64 ;; *) arch=x64 ;; esac
latest="$site/Linux/$arch/latest"
mkdir -p "$latest"
printf '%s' "$version" > "$latest/version.txt"
python3 -m zipfile -c "$latest/update.zip" "$@"
echo "$latest"
