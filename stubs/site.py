#!/usr/bin/env python3
"""A stand-in for the music site (its sign-in page and /api, under /onslaught-music-web-player)
and for LRCLIB (/api/get and /api/search, from lyrics.json). Keeps everything in memory.
Usage: site.py PORT"""
import email, email.policy, json, os, secrets, sys, urllib.parse
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

BASE = "/onslaught-music-web-player"
LYRICS = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "lyrics.json")))
USER = {"id": "local-user", "name": "Local User", "used": 0, "quota": 1 << 30}
codes, tokens, songs, data = set(), set(), [], {"doc": None}


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, headers=()):
        raw = json.dumps(body).encode()
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def route(self):
        url = urllib.parse.urlsplit(self.path)
        q = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        path, method = url.path, self.command
        if path == "/api/get" or path == "/api/search":
            return self.lyrics(path, q)
        if not path.startswith(BASE):
            return self.send(404, {"error": "Not found"})
        path = path[len(BASE):]
        if path == "/signin":
            # Signs the local user in at once and hands the browser back to the app.
            code = secrets.token_hex(8)
            codes.add(code)
            back = "http://localhost:%s/?%s" % (q.get("app_port", ""), urllib.parse.urlencode({"code": code, "state": q.get("app_state", "")}))
            return self.send(302, {}, [("Location", back)])
        if path == "/api/app-token" and method == "POST":
            code = json.loads(self.body() or b"{}").get("code")
            if code not in codes:
                return self.send(400, {"error": "That sign-in code is not valid."})
            codes.discard(code)
            token = secrets.token_hex(16)
            tokens.add(token)
            return self.send(200, {"token": token, "user": USER})
        token = self.headers.get("Authorization", "").removeprefix("Bearer ")
        if token not in tokens:
            return self.send(401, {"error": "Sign in first."})
        if path == "/api/me":
            return self.send(200, {"user": USER})
        if path == "/api/logout" and method == "POST":
            tokens.discard(token)
            return self.send(200, {"ok": True})
        if path == "/api/data" and method == "GET":
            return self.send(200, {"data": data["doc"]})
        if path == "/api/data" and method == "PUT":
            data["doc"] = json.loads(self.body()).get("data")
            return self.send(200, {"ok": True})
        if path == "/api/songs" and method == "GET":
            return self.send(200, {"songs": songs})
        if path == "/api/songs" and method == "POST":
            return self.upload()
        return self.send(404, {"error": "Not found"})

    def upload(self):
        head = b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n"
        form = email.message_from_bytes(head + self.body(), policy=email.policy.HTTP)
        song, size = {"id": secrets.token_hex(6)}, 0
        for part in form.iter_parts():
            name, content = part.get_param("name", header="content-disposition"), part.get_payload(decode=True)
            if part.get_filename():
                song[name] = {"name": part.get_filename(), "size": len(content)}
                size += len(content)
            else:
                song[name] = content.decode()
        if "audio" not in song:
            return self.send(400, {"error": "No audio file."})
        USER["used"] += size
        songs.append(song)
        return self.send(200, {"song": song})

    def lyrics(self, path, q):
        def same(record, field, key):
            return record[field].lower() == q.get(key, "").lower()
        if path == "/api/search":
            return self.send(200, [r for r in LYRICS if same(r, "trackName", "track_name") and same(r, "artistName", "artist_name")])
        for r in LYRICS:
            if same(r, "trackName", "track_name") and same(r, "artistName", "artist_name") and same(r, "albumName", "album_name") \
                    and ("duration" not in q or abs(r["duration"] - float(q["duration"])) <= 2):
                return self.send(200, r)
        return self.send(404, {"error": "Track not found"})

    do_GET = do_POST = do_PUT = route


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
