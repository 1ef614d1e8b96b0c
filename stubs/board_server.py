#!/usr/bin/env python3
"""Stand-in for the board server that relays TrimBoard's reminders and tasks to phones in
Telegram (BoardLink, address from TRIMBOARD_BOARD_API). Neither that server nor Telegram can be
had here, so this small server on 127.0.0.1 keeps boards in memory, keyed by board_id, and
answers BoardLink's methods (JSON bodies with board_id and secret; a wrong secret is refused):

  pair, status, unlink, test, sync, state, pull

What Telegram and the phone would do is offered as extra endpoints, so a person or a test can
drive and read a board:

  POST /phone/redeem   {"code": .., "name": ..}               a phone opens the bot with the code
  POST /phone/command  {"board_id": .., "kind": .., "data": {}} a phone's control button
  POST /phone/board    {"board_id": ..}                        what the board holds

    python3 stubs/board_server.py --port 8645
"""
import argparse
import json
import secrets
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOCK = threading.Lock()
BOARDS = {}
CODES = {}
COUNTER = {"chat": 1000, "cmd": 0}


def board_of(body):
    bid, secret = body.get("board_id") or "", body.get("secret") or ""
    b = BOARDS.get(bid)
    if b is None:
        b = BOARDS[bid] = {"secret": secret, "phones": [], "items": [], "state": None,
                           "off": False, "cmds": []}
    return b if b["secret"] == secret else None


def handle(method, body):
    if method == "phone/redeem":
        bid = CODES.pop(body.get("code") or "", None)
        if bid is None:
            return 404, {"error": "код не найден"}
        COUNTER["chat"] += 1
        BOARDS[bid]["phones"].append({"id": COUNTER["chat"], "name": body.get("name") or ""})
        return 200, {"ok": True, "id": COUNTER["chat"]}
    if method in ("phone/command", "phone/board"):
        b = BOARDS.get(body.get("board_id") or "")
        if b is None:
            return 404, {"error": "доска не найдена"}
        if method == "phone/board":
            return 200, {k: v for k, v in b.items() if k != "secret"}
        COUNTER["cmd"] += 1
        b["cmds"].append({"id": COUNTER["cmd"], "kind": body.get("kind"), "data": body.get("data") or {}})
        return 200, {"ok": True, "id": COUNTER["cmd"]}

    b = board_of(body)
    if b is None:
        return 403, {"error": "неверный секрет доски"}
    if method == "pair":
        code = secrets.token_hex(4)
        CODES[code] = body["board_id"]
        return 200, {"code": code}
    if method == "status":
        return 200, {"chats": len(b["phones"]), "names": [p["name"] for p in b["phones"]],
                     "phones": b["phones"]}
    if method == "unlink":
        chat = body.get("chat_id")
        b["phones"] = [p for p in b["phones"] if chat is not None and p["id"] != chat]
        return 200, {"ok": True}
    if method == "test":
        return 200, {"sent": len(b["phones"])}
    if method == "sync":
        b["items"] = body.get("items") or []
        return 200, {"accepted": len(b["items"])}
    if method == "state":
        if body.get("off"):
            b["off"] = True
        else:
            b["state"], b["off"] = body.get("state"), False
        acked = body.get("acked") or []
        b["cmds"] = [c for c in b["cmds"] if c["id"] not in acked]
        return 200, {"ok": True}
    if method == "pull":
        return 200, {"cmds": b["cmds"]}
    return 404, {"error": "неизвестный метод"}


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        pass

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            body = json.loads(raw.decode("utf-8") or "{}")
        except ValueError:
            body = None
        if not isinstance(body, dict):
            code, obj = 400, {"error": "тело запроса — не JSON-объект"}
        else:
            path = self.path.strip("/")
            method = path[path.index("phone/"):] if "phone/" in path else path.rsplit("/", 1)[-1]
            with LOCK:
                code, obj = handle(method, body)
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8645)
    ThreadingHTTPServer(("127.0.0.1", ap.parse_args().port), Handler).serve_forever()


if __name__ == "__main__":
    main()
