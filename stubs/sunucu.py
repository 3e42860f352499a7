#!/usr/bin/env python3
# Stand-in for the game's patch server, which can't be had here: serves the files below <folder> on 127.0.0.1
# the way Otopatcher asks for them: /0.0.0.1/crclist, /0.0.0.1/<path>.lz (gzip, what the lzx_v2 stand-in unpacks)
# with "Range: bytes=N-", and /<path> as it is. Usage: python3 stubs/sunucu.py <folder> <port>
import functools, gzip, http.server, os, re, sys, urllib.parse, zlib

PREFIX = "/0.0.0.1/"


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        if not path.startswith(PREFIX):
            return super().do_GET()
        rel = path[len(PREFIX):]
        if rel == "crclist":
            return self.answer(200, self.crclist().encode("latin-1"))
        file = os.path.join(self.directory, rel[:-3])
        if not rel.endswith(".lz") or ".." in rel.split("/") or not os.path.isfile(file):
            return self.send_error(404)
        with open(file, "rb") as f:
            packed = gzip.compress(f.read(), mtime=0)
        match = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
        if not match:
            return self.answer(200, packed)
        start = int(match.group(1))
        if start >= len(packed):
            self.send_response(416)
            self.send_header("Content-Range", "bytes */%d" % len(packed))
            self.send_header("Content-Length", "0")
            return self.end_headers()
        self.answer(206, packed[start:], "bytes %d-%d/%d" % (start, len(packed) - 1, len(packed)))

    def crclist(self):
        rows = []
        for folder, _, names in os.walk(self.directory):
            for name in sorted(names):
                with open(os.path.join(folder, name), "rb") as f:
                    data = f.read()
                rel = os.path.relpath(os.path.join(folder, name), self.directory).replace(os.sep, "/")
                rows.append("%08x %d 0 0 %s\n" % (zlib.crc32(data), len(data), rel))
        return "".join(rows)

    def answer(self, code, body, content_range=None):
        self.send_response(code)
        if content_range:
            self.send_header("Content-Range", content_range)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    handler = functools.partial(Handler, directory=os.path.abspath(sys.argv[1]))
    http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), handler).serve_forever()
