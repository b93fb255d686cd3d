#!/usr/bin/env python3
"""Stand-in for the two online services the program asks, for machines without the network.

A small HTTP server on this machine that answers only from what it is given:
- GET <any path>/API_GetGameInfoByMD5.php?z=USER&y=KEY&m=MD5 answers the entry for MD5 in
  GAMES.json (an object of lowercase MD5 hex -> {"ID", "Title", "NumAchievements"}), or an
  object with no game ID when the hash is not listed. An empty key (y) gets 401.
- GET <any path>/releases/latest answers {"tag_name": TAG, "html_url": ...}.
Point the program at it with OPENROM_RA_API=http://127.0.0.1:PORT/API and
OPENROM_UPDATE_API=http://127.0.0.1:PORT/releases/latest. Once listening it prints its port.
Usage: online-services.py --port N --games GAMES.json --latest TAG
"""
import argparse
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


def main():
    parser = argparse.ArgumentParser(description="Stand-in RetroAchievements and release server")
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--games", required=True)
    parser.add_argument("--latest", required=True)
    args = parser.parse_args()
    with open(args.games, encoding="utf-8") as f:
        games = {k.lower(): v for k, v in json.load(f).items()}

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            url = urlsplit(self.path)
            if url.path.endswith("/API_GetGameInfoByMD5.php"):
                query = parse_qs(url.query)
                if not query.get("y", [""])[0]:
                    return self.answer(401, {"error": "Unauthorized"})
                md5 = query.get("m", [""])[0].lower()
                return self.answer(200, games.get(md5, {}))
            if url.path.endswith("/releases/latest"):
                page = f"http://{self.headers.get('Host', 'localhost')}/releases/tag/{args.latest}"
                return self.answer(200, {"tag_name": args.latest, "html_url": page})
            self.answer(404, {"error": "Not found"})

        def answer(self, status, body):
            data = json.dumps(body).encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def log_message(self, *_):
            pass

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    return 0


if __name__ == "__main__":
    sys.exit(main())
