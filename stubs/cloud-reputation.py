#!/usr/bin/env python3
# Stand-in for the vendor's cloud reputation service, on loopback only. It answers from the
# list file it is given, each line "name category" (a listed domain covers its subdomains;
# an IP is listed with its verdict, malicious or suspicious):
#   GET /domain?name=HOST -> {"category":"<category>"} or {"category":"clean"}
#   GET /ip?addr=IP       -> {"verdict":"<verdict>"} or {"verdict":"clean"}
# Usage: cloud-reputation.py ADDRESS PORT LIST
import json, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

def load(path):
    table = {}
    for line in open(path):
        parts = line.split("#")[0].split()
        if len(parts) >= 2:
            table[parts[0].lower().strip(".")] = parts[1]
    return table

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        q = parse_qs(url.query)
        if url.path == "/domain":
            labels = q.get("name", [""])[0].lower().strip(".").split(".")
            cat = next((DOMAINS[".".join(labels[i:])] for i in range(len(labels)) if ".".join(labels[i:]) in DOMAINS), "clean")
            body = json.dumps({"category": cat}).encode()
        elif url.path == "/ip":
            body = json.dumps({"verdict": DOMAINS.get(q.get("addr", [""])[0].lower(), "clean")}).encode()
        else:
            self.send_error(404); return
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("[cloud] " + (fmt % args) + "\n")

DOMAINS = load(sys.argv[3])
ThreadingHTTPServer((sys.argv[1], int(sys.argv[2])), Handler).serve_forever()
