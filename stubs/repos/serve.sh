#!/usr/bin/env bash
# Stand-in repository server: stands in for the package servers, the community repositories and the
# update server on the internet. Zips each package folder (packages/<id>/<version>/ -> packages/<id>/<version>.zip),
# then serves this folder on 127.0.0.1 (python3's http.server). Usage: serve.sh [port] (default 8765)
set -euo pipefail
cd "$(dirname "$0")"
python3 - <<'PY'
import os, zipfile
for root, dirs, files in os.walk("packages"):
    if "package.json" in files:
        with zipfile.ZipFile(root.rstrip("/") + ".zip", "w", zipfile.ZIP_DEFLATED) as z:
            for r, _, fs in os.walk(root):
                for f in fs:
                    z.write(os.path.join(r, f), os.path.relpath(os.path.join(r, f), root))
        dirs.clear()
PY
exec python3 -m http.server "${1:-8765}" --bind 127.0.0.1
