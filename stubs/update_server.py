#!/usr/bin/env python3
"""Stand-in for the EQL update server (the vendor's server cannot be had here).

Serves, on 127.0.0.1 only:
  GET /api/manifest[?...]  JSON manifest: latest_version, download_url, sha256, file_name, message
  GET /files/<file_name>   the published EA file

The sha256 is computed from the file at each request, so a replaced file is published as it now is.

Usage: python3 stubs/update_server.py PORT EA_FILE VERSION [MESSAGE]
"""
import hashlib
import http.server
import json
import os
import sys
import urllib.parse


def main():
    if len(sys.argv) < 4:
        sys.exit(__doc__)
    port, path, version = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    message = sys.argv[4] if len(sys.argv) > 4 else ""
    name = os.path.basename(path)
    file_url = "/files/" + urllib.parse.quote(name)

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            route = urllib.parse.urlsplit(self.path).path
            if route == "/api/manifest":
                with open(path, "rb") as f:
                    digest = hashlib.sha256(f.read()).hexdigest()
                body = json.dumps({
                    "latest_version": version,
                    "download_url": "http://127.0.0.1:%d%s" % (port, file_url),
                    "sha256": digest,
                    "file_name": name,
                    "message": message,
                }).encode("utf-8")
                self.reply(body, "application/json; charset=utf-8")
            elif route == file_url:
                with open(path, "rb") as f:
                    self.reply(f.read(), "application/octet-stream")
            else:
                self.send_error(404)

        def reply(self, body, content_type):
            self.send_response(200)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    print("EQL update server stand-in on http://127.0.0.1:%d/api/manifest" % port, flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()


if __name__ == "__main__":
    main()
