#!/usr/bin/python3
"""Stand-in for the three web services of "Find art online", on 127.0.0.1, from its own data folder:
libretro-database's No-Intro dat files, libretro-thumbnails, and SteamGridDB's API v2.

  /dat/<System name>.dat                         the dat files in data/dat
  /thumbs/<System>/Named_Titles|Named_Boxarts|Named_Snaps/<name>.png
                                                 a blank picture for every game of that system's dat, made when
                                                 this starts (names listed in data/bare.txt only without their
                                                 revision suffix)
  /grid/search/autocomplete/<term>               the games of data/grid.json whose name holds every word
  /grid/logos|grids|heroes/game/<id>             that game's pictures of that kind, with url and thumb
  /grid/img/<file>.png                           those pictures
Every /grid/ call but an image answers 401 unless it carries "Authorization: Bearer <KEY>".

Usage: stubs/art/server.py PORT KEY
Point the program at it with GBAFORGE_DAT_BASE=http://127.0.0.1:PORT/dat/,
GBAFORGE_THUMB_BASE=http://127.0.0.1:PORT/thumbs/ and GBAFORGE_GRID_BASE=http://127.0.0.1:PORT/grid/.
"""
import json, os, re, struct, sys, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

HERE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "data")
REVISION = re.compile(r"\s*\((?:Rev [^)]*|v\d[^)]*|Beta[^)]*|Proto[^)]*)\)")


def png(seed, w=160, h=120):
    """A picture of one colour, its colour taken from seed so that no two pictures are the same."""
    c = zlib.crc32(seed.encode())
    row = b"\0" + bytes([c & 255, c >> 8 & 255, c >> 16 & 255]) * w
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(row * h)) + chunk(b"IEND", b""))


def thumbs():
    """Every game name of every dat, in the three kinds libretro-thumbnails has."""
    bare = set(open(os.path.join(HERE, "bare.txt"), encoding="utf-8").read().split("\n")) - {""}
    made = {}
    for dat in os.listdir(os.path.join(HERE, "dat")):
        system = dat[:-4]
        text = open(os.path.join(HERE, "dat", dat), encoding="utf-8").read()
        for name in re.findall(r'^\s*game \(\s*\n\s*name "([^"]*)"', text, re.M):
            name = REVISION.sub("", name).strip() if name in bare else name
            file = re.sub(r'[&*/:`<>?\\|]', "_", name)
            for kind in ("Named_Titles", "Named_Boxarts", "Named_Snaps"):
                made[f"/thumbs/{system}/{kind}/{file}.png"] = png(kind + name)
    return made


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, kind):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def json(self, value):
        self.send(200, json.dumps(value).encode(), "application/json")

    def do_GET(self):
        path = unquote(urlsplit(self.path).path)
        if path.startswith("/dat/"):
            file = os.path.join(HERE, "dat", os.path.basename(path))
            if os.path.isfile(file):
                return self.send(200, open(file, "rb").read(), "text/plain; charset=utf-8")
        elif path in THUMBS:
            return self.send(200, THUMBS[path], "image/png")
        elif path.startswith("/grid/img/"):
            return self.send(200, png(path), "image/png")
        elif path.startswith("/grid/"):
            if self.headers.get("Authorization") != "Bearer " + KEY:
                return self.send(401, b'{"success":false,"errors":["Invalid API key"]}', "application/json")
            games = json.load(open(os.path.join(HERE, "grid.json"), encoding="utf-8"))
            m = re.fullmatch(r"/grid/search/autocomplete/(.+)", path)
            if m:
                words = m.group(1).lower().split()
                return self.json({"success": True, "data": [{"id": g["id"], "name": g["name"]} for g in games
                                                            if all(w in g["name"].lower() for w in words)]})
            m = re.fullmatch(r"/grid/(logos|grids|heroes)/game/(\d+)", path)
            game = next((g for g in games if m and g["id"] == int(m.group(2))), None)
            if game:
                base = f"http://{self.headers.get('Host')}/grid/img/{game['id']}-{m.group(1)}"
                return self.json({"success": True, "data": [
                    {"id": i, "url": f"{base}-{i}.png", "thumb": f"{base}-{i}-thumb.png", "nsfw": i in game.get("nsfw", [])}
                    for i in range(game[m.group(1)])]})
        self.send(404, b"not found", "text/plain")

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    PORT, KEY = int(sys.argv[1]), sys.argv[2]
    THUMBS = thumbs()
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
