#!/usr/bin/env python3
"""Plain stand-in for FileQuickie's app web server (not served here), on 127.0.0.1.

GET /        -> 200 (the service's connectivity wait).
POST /login  -> the core's LoginModel as JSON {"Email", "Password"} (names matched in any case); 200 and a
                new token as plain text when they match an entry of accounts.json beside this file,
                else 401.
Port: the first argument, else APP_SERVER_PORT, else 5080. Point the service at it with
FILEQUICKIE_APP_URL=http://127.0.0.1:<port>.
"""
import json
import os
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ACCOUNTS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "accounts.json")


def lowered(entry):
    return {str(k).lower(): v for k, v in entry.items()}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, text=""):
        body = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        self.answer(200 if self.path == "/" else 404, "ok" if self.path == "/" else "")

    def do_POST(self):
        if self.path != "/login":
            return self.answer(404)
        length = int(self.headers.get("Content-Length") or 0)
        try:
            given = lowered(json.loads(self.rfile.read(length) or b"{}"))
        except (ValueError, AttributeError):
            return self.answer(400)
        with open(ACCOUNTS) as f:
            accounts = [lowered(a) for a in json.load(f)["accounts"]]
        if given.get("email") and any(a.get("email") == given.get("email") and a.get("password") == given.get("password") for a in accounts):
            self.answer(200, secrets.token_hex(16))
        else:
            self.answer(401)


def main():
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("APP_SERVER_PORT", "5080"))
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"App server stand-in on http://127.0.0.1:{port}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
