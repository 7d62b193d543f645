#!/usr/bin/env python3
"""Stand-in for the phone and tablet app "Teleprompter by BrameMex" (Connect to a computer).

The real app can't be had here, so this small client does what it does over the program's
/screen WebSocket (see the protocol at the top of ViewModels/MainViewModel.Remotes.cs):
connects over TLS (the computer's certificate is its own, so it is not checked against a trust
list; the match code is what proves it), says hello with who it is, works out and prints the
six-digit match code from the certificate it sees, prints every message it is sent, answers
round trips (tick -> tock), keeps the token it is given so the next run comes back without
asking, and sends heard words for voice follow.

Python 3 standard library only.

  python3 stubs/screen_client.py [--host 127.0.0.1] [--port 8766] [--id ID] [--name NAME]
         [--token-file FILE] [--pair CODE] [--no-show] [--can-listen] [--say WORDS]...
         [--say-now] [--stdin] [--seconds N]

  --token-file  where the token is kept (default: ./screen-client-<id>.token); a saved token
                is sent in hello, so a remembered device is let in without asking.
  --pair        the one-time code of the computer's pairing window.
  --say         words to send as heard, once the computer asks this device to listen
                (state.listen); with --say-now, as soon as the device is let in.
  --stdin       every line read from stdin is sent as heard words.
  --seconds     leave after N seconds (default: stay until the computer closes).

Each message received is printed as one line: "<- TYPE {json}" (a script message is shortened
to its title, word count and first words; a position only when it reaches another word). Lines starting "##" are the client's own notes.
"""
import argparse
import base64
import hashlib
import json
import os
import socket
import ssl
import struct
import sys
import threading
import time


def note(text):
    print("## " + text, flush=True)


def match_code(fingerprint, device_id):
    """The same six digits ScreenIdentity.MatchCode gives: SHA-256 of fingerprint|id, first 4 bytes."""
    h = hashlib.sha256((fingerprint + "|" + device_id).encode("utf-8")).digest()
    return "%06d" % (struct.unpack(">I", h[:4])[0] % 1000000)


class WebSocket:
    def __init__(self, sock):
        self.sock = sock
        self.lock = threading.Lock()
        self.buf = b""

    def _read(self, n):
        while len(self.buf) < n:
            chunk = self.sock.recv(65536)
            if not chunk:
                raise EOFError("the computer closed the connection")
            self.buf += chunk
        out, self.buf = self.buf[:n], self.buf[n:]
        return out

    def send(self, opcode, payload):
        # A client masks every frame it sends.
        mask = os.urandom(4)
        head = bytes([0x80 | opcode])
        n = len(payload)
        if n < 126:
            head += bytes([0x80 | n])
        elif n < 65536:
            head += bytes([0x80 | 126]) + struct.pack(">H", n)
        else:
            head += bytes([0x80 | 127]) + struct.pack(">Q", n)
        masked = bytes(b ^ mask[i % 4] for i, b in enumerate(payload))
        with self.lock:
            self.sock.sendall(head + mask + masked)

    def send_json(self, obj):
        self.send(0x1, json.dumps(obj).encode("utf-8"))

    def receive(self):
        """The next whole text message, or None when the computer closes."""
        parts = []
        while True:
            b0, b1 = self._read(2)
            fin, opcode = b0 & 0x80, b0 & 0x0F
            n = b1 & 0x7F
            if n == 126:
                n = struct.unpack(">H", self._read(2))[0]
            elif n == 127:
                n = struct.unpack(">Q", self._read(8))[0]
            mask = self._read(4) if b1 & 0x80 else None
            data = self._read(n)
            if mask:
                data = bytes(b ^ mask[i % 4] for i, b in enumerate(data))
            if opcode == 0x8:
                try:
                    self.send(0x8, data[:2])
                except OSError:
                    pass
                return None
            if opcode == 0x9:
                self.send(0xA, data)
                continue
            if opcode == 0xA:
                continue
            parts.append(data)
            if fin:
                return b"".join(parts).decode("utf-8")


def connect(host, port):
    context = ssl.create_default_context()
    # The computer's certificate is made by the program itself; the match code checks it.
    context.check_hostname = False
    context.verify_mode = ssl.CERT_NONE
    raw = socket.create_connection((host, port), timeout=10)
    tls = context.wrap_socket(raw, server_hostname=host)
    fingerprint = hashlib.sha256(tls.getpeercert(binary_form=True)).hexdigest()
    key = base64.b64encode(os.urandom(16)).decode()
    tls.sendall(("GET /screen HTTP/1.1\r\nHost: %s:%d\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                 "Sec-WebSocket-Key: %s\r\nSec-WebSocket-Version: 13\r\n\r\n" % (host, port, key)).encode())
    head = b""
    while b"\r\n\r\n" not in head:
        chunk = tls.recv(1)
        if not chunk:
            raise EOFError("no answer to the upgrade")
        head += chunk
    lines = head.decode("ascii", "replace").split("\r\n")
    if " 101 " not in lines[0]:
        raise RuntimeError("the computer answered: " + lines[0])
    want = base64.b64encode(hashlib.sha1((key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11").encode()).digest()).decode()
    if not any(l.lower().startswith("sec-websocket-accept:") and l.split(":", 1)[1].strip() == want for l in lines):
        raise RuntimeError("the upgrade answer does not match the key")
    tls.settimeout(None)
    return WebSocket(tls), fingerprint


def shorten(message):
    if message.get("type") == "script":
        words = " ".join(r.get("text", "") for b in message.get("blocks", []) for r in b.get("runs", []))
        return json.dumps({"title": message.get("title"), "words": message.get("words"),
                           "blocks": len(message.get("blocks", [])), "start": words[:80]})
    return json.dumps({k: v for k, v in message.items() if k != "type"})


def main():
    p = argparse.ArgumentParser(description="Stand-in for the phone/tablet app: a prompter screen over /screen.")
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--port", type=int, default=8766)
    p.add_argument("--id", default="stand-in-" + socket.gethostname())
    p.add_argument("--name", default="Stand-in phone")
    p.add_argument("--platform", default="android")
    p.add_argument("--model", default="Stand-in")
    p.add_argument("--token-file")
    p.add_argument("--pair", default="")
    p.add_argument("--no-show", action="store_true")
    p.add_argument("--can-listen", action="store_true")
    p.add_argument("--say", action="append", default=[])
    p.add_argument("--say-now", action="store_true")
    p.add_argument("--stdin", action="store_true")
    p.add_argument("--seconds", type=float, default=0)
    a = p.parse_args()
    token_file = a.token_file or "screen-client-%s.token" % "".join(c if c.isalnum() else "_" for c in a.id)

    ws, fingerprint = connect(a.host, a.port)
    mine = match_code(fingerprint, a.id)
    note("connected to %s:%d; certificate %s" % (a.host, a.port, fingerprint))
    note("match code on this device: %s %s" % (mine[:3], mine[3:]))
    hello = {"type": "hello", "id": a.id, "name": a.name, "platform": a.platform, "model": a.model,
             "appVersion": "stand-in 1.0", "canListen": a.can_listen, "screenWidth": 1080, "screenHeight": 2400,
             "show": not a.no_show}
    if os.path.exists(token_file):
        with open(token_file) as f:
            hello["token"] = f.read().strip()
        note("coming back with the token in " + token_file)
    if a.pair:
        hello["pairCode"] = a.pair
    ws.send_json(hello)

    pending = list(a.say)
    last_word = None

    def say(words):
        ws.send_json({"type": "heard", "text": words, "final": True})
        note("said: " + words)

    if a.stdin:
        def read_stdin():
            for line in sys.stdin:
                if line.strip():
                    say(line.strip())
        threading.Thread(target=read_stdin, daemon=True).start()

    if a.seconds > 0:
        def leave():
            time.sleep(a.seconds)
            note("leaving after %g s" % a.seconds)
            try:
                ws.send(0x8, struct.pack(">H", 1000))
            except OSError:
                pass
            os._exit(0)
        threading.Thread(target=leave, daemon=True).start()

    while True:
        try:
            text = ws.receive()
        except (EOFError, OSError) as e:
            note("closed: %s" % e)
            break
        if text is None:
            note("the computer closed the connection")
            break
        try:
            m = json.loads(text)
        except ValueError:
            note("not JSON: " + text[:200])
            continue
        kind = m.get("type", "?")
        # Positions come with every frame while the text moves; one line per word reached.
        if kind != "position" or m.get("word") != last_word:
            print("<- %s %s" % (kind, shorten(m)), flush=True)
        if kind == "position":
            last_word = m.get("word")
        if kind == "tick":
            ws.send_json({"type": "tock", "t": m.get("t")})
        elif kind == "asking":
            same = "the same" if m.get("matchCode") == mine else "DIFFERENT: do not allow"
            note("the computer asks to allow this device; it shows %s, this device %s (%s)" % (m.get("matchCode"), mine, same))
        elif kind == "allowed":
            if m.get("token"):
                with open(token_file, "w") as f:
                    f.write(m["token"])
                note("allowed; token kept in " + token_file)
            else:
                note("allowed; known by its token")
            if a.say_now:
                while pending:
                    say(pending.pop(0))
        elif kind == "state" and m.get("listen"):
            while pending:
                say(pending.pop(0))
        elif kind in ("refused", "forgotten"):
            if kind == "forgotten" and os.path.exists(token_file):
                os.remove(token_file)
            note(kind)


if __name__ == "__main__":
    main()
