#!/usr/bin/env python3
"""Stand-in for the vendor's licence and update API that ObveMex calls (ObveMex.Http, address
from OBVEMEX_LICENSE_API). It cannot be had here, so this small server on 127.0.0.1 answers
the same endpoints:

  GET  /health                      {"ok": true}
  POST /activate, /deactivate       always refused: a licence server stand-in never activates
  GET  /claim?c=..&product=..       always "pending": a billing stand-in never reports payment
  GET  /updates?product=..&key=..   a signed manifest offering the update from update_offer.json

The manifest is signed with this stand-in's own Ed25519 key pair (update_key.json beside this
file), never with the pair of the key built into the program, so the program itself finds no
valid update; a test that sets UpdateClient.PublicKey to this key sees the offer.

    python3 stubs/license_server.py --port 8644 [--offer FILE]
"""
import argparse
import base64
import hashlib
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))

# --- Ed25519 signing (RFC 8032, section 5.1), needed for the manifest format ---
P = 2 ** 255 - 19
L = 2 ** 252 + 27742317777372353535851937790883648493
D = -121665 * pow(121666, P - 2, P) % P


def _add(a, b):
    x1, y1, z1, t1 = a
    x2, y2, z2, t2 = b
    aa = (y1 - x1) * (y2 - x2) % P
    bb = (y1 + x1) * (y2 + x2) % P
    cc = 2 * t1 * t2 * D % P
    dd = 2 * z1 * z2 % P
    e, f, g, h = bb - aa, dd - cc, dd + cc, bb + aa
    return (e * f % P, g * h % P, f * g % P, e * h % P)


def _mul(s, pt):
    q = (0, 1, 1, 0)
    while s:
        if s & 1:
            q = _add(q, pt)
        pt = _add(pt, pt)
        s >>= 1
    return q


def _encode(pt):
    x, y, z, _ = pt
    zi = pow(z, P - 2, P)
    x, y = x * zi % P, y * zi % P
    return (y | ((x & 1) << 255)).to_bytes(32, "little")


_GY = 4 * pow(5, P - 2, P) % P
_GX2 = (_GY * _GY - 1) * pow(D * _GY * _GY + 1, P - 2, P) % P
_GX = pow(_GX2, (P + 3) // 8, P)
if (_GX * _GX - _GX2) % P:
    _GX = _GX * pow(2, (P - 1) // 4, P) % P
if _GX & 1:
    _GX = P - _GX
G = (_GX, _GY, 1, _GX * _GY % P)


def _secret(seed):
    h = hashlib.sha512(seed).digest()
    a = int.from_bytes(h[:32], "little")
    a &= (1 << 254) - 8
    a |= 1 << 254
    return a, h[32:]


def public_key(seed):
    return _encode(_mul(_secret(seed)[0], G))


def sign(seed, msg):
    a, prefix = _secret(seed)
    pub = _encode(_mul(a, G))
    r = int.from_bytes(hashlib.sha512(prefix + msg).digest(), "little") % L
    big_r = _encode(_mul(r, G))
    k = int.from_bytes(hashlib.sha512(big_r + pub + msg).digest(), "little") % L
    return big_r + ((r + k * a) % L).to_bytes(32, "little")


def b64url(b):
    return base64.urlsafe_b64encode(b).decode().rstrip("=")


class Handler(BaseHTTPRequestHandler):
    seed = b""
    offer_file = ""

    def log_message(self, fmt, *args):
        pass

    def answer(self, code, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path.endswith("/health"):
            self.answer(200, {"ok": True})
        elif url.path.endswith("/claim"):
            self.answer(200, {"status": "pending"})
        elif url.path.endswith("/updates"):
            with open(self.offer_file, encoding="utf-8") as f:
                offer = json.load(f)
            payload = {"kind": "obvemex-updates", "product": q.get("product", ""), "update": offer}
            data = json.dumps(payload, ensure_ascii=False).encode("utf-8")
            self.answer(200, {"manifest": b64url(data) + "." + b64url(sign(self.seed, data))})
        else:
            self.answer(404, {"ok": False, "error": "not_found"})

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path.endswith("/activate") or self.path.endswith("/deactivate"):
            self.answer(403, {"ok": False, "error": "key", "message": "Ключ не найден."})
        else:
            self.answer(404, {"ok": False, "error": "not_found"})


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8644)
    ap.add_argument("--offer", default=os.path.join(HERE, "update_offer.json"))
    args = ap.parse_args()
    with open(os.path.join(HERE, "update_key.json"), encoding="utf-8") as f:
        Handler.seed = bytes.fromhex(json.load(f)["seed"])
    Handler.offer_file = args.offer
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
