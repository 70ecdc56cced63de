#!/usr/bin/env python3
"""Stand-in for the weighbridge server, on 127.0.0.1.

It holds its data in a JSON file (read again on every request, so edits show at once) and answers
each call of the program's client: POST /api/logon refuses a wrong user name or password with a
message; GET /api/NAME returns the list NAME of the file, a page of it with offset and count (and
HasMore), only the customers created or updated after `since`, only the routes dated from `from`
to `to`; /api/Prices returns the prices with the terms codes.

Usage: stubs/weighbridge_server.py PORT [DATA_FILE]   (default: weighbridge_data.json beside it)
"""
import json
import os
import sys
import uuid
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

PORT = int(sys.argv[1])
DATA_FILE = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), "weighbridge_data.json")
TOKENS = set()


def load():
    with open(DATA_FILE, encoding="utf-8") as f:
        return json.load(f)


def changed_time(customer):
    times = [customer.get(k) for k in ("CreatedTime", "LastUpdatedTime") if customer.get(k)]
    return max((datetime.fromisoformat(t) for t in times), default=datetime.min)


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        if self.path != "/api/logon":
            return self.reply(404, {"Message": "Not found"})
        user, users = body.get("UserName"), load()["Users"]
        if user not in users or users[user] != body.get("Password"):
            return self.reply(401, {"Message": "The user name or password is incorrect."})
        token = uuid.uuid4().hex
        TOKENS.add(token)
        self.reply(200, {"Value": token, "User": {"UserName": user}})

    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if self.headers.get("Authorization", "")[len("Bearer "):] not in TOKENS:
            return self.reply(401, {"Message": "Please log on first."})
        data = load()
        name = url.path[len("/api/"):]
        if name == "Prices":
            return self.reply(200, {"Prices": data["Prices"], "TermsCodes": data["TermsCodes"]})
        if name not in data or name == "Users":
            return self.reply(404, {"Message": "Not found: " + name})
        items = data[name]
        if "since" in query:
            since = datetime.fromisoformat(query["since"])
            items = [c for c in items if changed_time(c) > since]
        if "from" in query:
            items = [r for r in items if query["from"] <= r["Date"][:10] <= query["to"]
                     and query.get("customer", "") in ("", str(r.get("CustomerNumber")))]
        if "offset" in query:
            offset, count = int(query["offset"]), int(query["count"])
            return self.reply(200, {"Items": items[offset:offset + count], "HasMore": offset + count < len(items)})
        self.reply(200, items)

    def log_message(self, format, *args):
        sys.stderr.write("weighbridge_server: " + format % args + "\n")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
