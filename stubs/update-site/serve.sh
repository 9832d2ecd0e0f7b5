#!/usr/bin/env bash
# Stand-in for the download site: a static file server on 127.0.0.1 over the folder make-site.sh built.
# usage: serve.sh SITE_FOLDER PORT   (then FILEQUICKIE_DOWNLOADS_URL=http://127.0.0.1:PORT)
exec python3 -m http.server --bind 127.0.0.1 "$2" --directory "$1"
