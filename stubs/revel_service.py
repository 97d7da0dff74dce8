#!/usr/bin/env python3
"""Stand-in for the Revel web service that RevelService polls (a server that commands other
machines, not rebuilt here). Python 3 standard library only; listens on 127.0.0.1.

  GET  /v2/Device/Command/Get/{key}   the commands queued for key, each served once (CommandData JSON)
  POST /v2/Package/Get/{key}[?force=true]
                                      304 when If-None-Match names PACKAGE/timestamp and force is absent;
                                      else PACKAGE zipped (media the device lists are left out), 206 from a Range
  POST /Device/Affidavit/Create/{key} gzip body, kept un-gzipped as STORE/affidavit-{key}-{n}.xml
  POST /Device/Log/{key}              body kept as STORE/log-{key}-{n}.txt
  POST /stub/command/{key}?name=N&arg=A   queues a command

Usage: revel_service.py --port 8765 --package FOLDER --store FOLDER [--command KEY NAME ...]
"""
import argparse
import gzip
import io
import json
import os
import re
import sys
import threading
import urllib.parse
import xml.etree.ElementTree as ET
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PACKAGE_NS = "{http://www.jalnoza.com/JalnoZa/2011/06}"
queues = {}
lock = threading.Lock()
counter = [0]


def queue_command(key, name, arg=None):
    with lock:
        queues.setdefault(key, []).append({"Name": name, "Arg": arg})


def package_timestamp(folder):
    try:
        with open(os.path.join(folder, "timestamp")) as f:
            return f.readline().strip()
    except OSError:
        return None


def zip_package(folder, device_media):
    """Zips the package folder with fixed entry times, so that the same request gives the same bytes."""
    out = io.BytesIO()
    with zipfile.ZipFile(out, "w", zipfile.ZIP_DEFLATED) as z:
        for root, _, files in os.walk(folder):
            for name in sorted(files):
                path = os.path.join(root, name)
                rel = os.path.relpath(path, folder).replace(os.sep, "/")
                if rel.startswith("Media/") and name in device_media:
                    continue
                info = zipfile.ZipInfo(rel, (2020, 1, 1, 0, 0, 0))
                info.compress_type = zipfile.ZIP_DEFLATED
                with open(path, "rb") as f:
                    z.writestr(info, f.read())
    return out.getvalue()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_request(self, code="-", size="-"):
        print("%s %s %s" % (self.command, self.path, code), flush=True)

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            return self.rfile.read(length)
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().strip().split(b";")[0], 16)
                if size == 0:
                    self.rfile.readline()
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        return b""

    def reply(self, status, data=b"", content_type="text/plain", headers=()):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        if status != 304:
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if status != 304:
            self.wfile.write(data)

    def store(self, kind, key, data, ext):
        with lock:
            counter[0] += 1
            n = counter[0]
        path = os.path.join(self.server.store, "%s-%s-%d.%s" % (kind, key, n, ext))
        with open(path, "wb") as f:
            f.write(data)

    def do_GET(self):
        m = re.fullmatch(r"/v2/Device/Command/Get/([^/?]+)", self.path)
        if not m:
            return self.reply(404)
        with lock:
            commands = queues.pop(m.group(1), [])
        self.reply(200, json.dumps({"Commands": commands}).encode(), "application/json")

    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        data = self.body()
        m = re.fullmatch(r"/(v2/Package/Get|Device/Affidavit/Create|Device/Log|stub/command)/([^/]+)", url.path)
        if not m:
            return self.reply(404)
        kind, key = m.groups()
        if kind == "stub/command":
            queue_command(key, query["name"][0], query.get("arg", [None])[0])
            return self.reply(200)
        if kind == "Device/Affidavit/Create":
            self.store("affidavit", key, gzip.decompress(data), "xml")
            return self.reply(200)
        if kind == "Device/Log":
            self.store("log", key, data, "txt")
            return self.reply(200)
        folder = self.server.package
        timestamp = package_timestamp(folder)
        if "force" not in query and timestamp is not None and self.headers.get("If-None-Match", "").strip('"') == timestamp:
            return self.reply(304, headers=[("ETag", '"%s"' % timestamp)])
        media = set()
        if data:
            media = {e.text for e in ET.fromstring(data).iter(PACKAGE_NS + "ImageFile")}
        package = zip_package(folder, media)
        m = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", ""))
        if m and int(m.group(1)) < len(package):
            start = int(m.group(1))
            return self.reply(206, package[start:], "application/zip",
                              [("Content-Range", "bytes %d-%d/%d" % (start, len(package) - 1, len(package)))])
        self.reply(200, package, "application/zip", [("ETag", '"%s"' % timestamp)])


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--package", required=True, help="folder served as the package")
    parser.add_argument("--store", required=True, help="folder where affidavits and logs are kept")
    parser.add_argument("--command", nargs=2, action="append", default=[], metavar=("KEY", "NAME"))
    args = parser.parse_args()
    os.makedirs(args.store, exist_ok=True)
    for key, name in args.command:
        queue_command(key, name)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.package, server.store = args.package, args.store
    print("Revel web service stand-in on http://127.0.0.1:%d" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
