#!/usr/bin/env python3
"""Stand-in for the BrameMex feedback server (the service BrameMex.AppKit.Feedback's FeedbackClient talks to).

The real server cannot be had here. This one does the same job on 127.0.0.1 for tests and trials:
  GET  {base}ping      limits, unsigned
  POST {base}register  issues a client id and secret, unsigned
  POST {base}submit    signed; keeps the report and answers with a ticket
  GET  {base}mine      signed; the reports this client sent, with status and replies
  GET  {base}status/T  a plain page for one ticket (the statusUrl)
{base} is any path prefix, e.g. /api/feedback/v1/. Requests are signed as FeedbackSigner does:
HMAC-SHA256 (key = ASCII secret) over "METHOD\\nPATH\\nTIMESTAMP\\nsha256hex(body)", lowercase hex;
each client's timestamps must go up from one signed request to the next.
Errors are {"error": code, "message": text, ...} with the codes the client knows.

Start:  python3 stubs/feedback_server.py [PORT] [--data FILE] [--skew SECONDS]
        PORT 0 or absent = a free port; the first line printed is "listening on http://127.0.0.1:PORT/".
        --data keeps clients and reports in a JSON file across runs; otherwise they live in memory only.
        --skew runs the server's clock that many seconds ahead (a PC whose clock is off, for tests).
Point the program at it:  BRAMEMEX_FEEDBACK_URL=http://127.0.0.1:PORT/api/feedback/v1/
"""
import base64, binascii, hashlib, hmac, json, os, secrets, sys, threading, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

KINDS = ["bug", "feature", "question", "praise", "other"]
LIMITS = {"ok": True, "api": 1, "kinds": KINDS, "maxBodyBytes": 65536,
          "maxAttachmentBytes": 5 * 1024 * 1024, "maxAttachments": 3, "minClientApi": 1}
WINDOW = 300                    # seconds a timestamp may differ from the server's clock
TYPES = ("image/png", "image/jpeg", "text/plain")

lock = threading.Lock()
state = {"clients": {}, "reports": []}
last = {}                       # client -> the last timestamp it signed, which the next must exceed
data_file = None
skew = 0.0                      # seconds the server's clock runs ahead of this machine's


class Refused(Exception):
    def __init__(self, status, code, message, **extra):
        super().__init__(message)
        self.status, self.code, self.message, self.extra = status, code, message, extra


def now_iso():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def save():
    if data_file:
        tmp = data_file + ".tmp"
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump(state, f, indent=1)
        os.replace(tmp, data_file)


def text(obj, name, required=True, limit=200):
    v = obj.get(name)
    if v is None and not required:
        return None
    if not isinstance(v, str) or (required and not v.strip()) or len(v) > limit:
        raise Refused(400, "bad_request", f"'{name}' is missing or not valid text.")
    return v


class Handler(BaseHTTPRequestHandler):
    server_version = "BrameMexFeedbackStub/1"

    def log_message(self, fmt, *args):
        sys.stderr.write("feedback stub: " + (fmt % args) + "\n")

    def do_GET(self):
        self.handle_any("GET")

    def do_POST(self):
        self.handle_any("POST")

    def handle_any(self, method):
        path = self.path.split("?", 1)[0]
        try:
            length = int(self.headers.get("Content-Length") or 0)
            if length > LIMITS["maxBodyBytes"] + LIMITS["maxAttachmentBytes"] * 4 // 3 + 65536:
                raise Refused(413, "too_large", "The request is larger than the server takes.")
            body = self.rfile.read(length) if length else b""
            route = path.rstrip("/").rsplit("/", 1)[-1]
            if "/status/" in path and method == "GET":
                return self.status_page(path.rsplit("/", 1)[-1])
            routes = {("GET", "ping"): self.ping, ("POST", "register"): self.register,
                      ("POST", "submit"): self.submit, ("GET", "mine"): self.mine}
            if (method, route) not in routes:
                raise Refused(404, "not_found", f"No {method} {path} here.")
            self.reply(200, routes[(method, route)](method, path, body))
        except Refused as r:
            self.reply(r.status, {"error": r.code, "message": r.message, **r.extra})
        except Exception as e:      # a fault of the stand-in itself
            self.reply(500, {"error": "server_error", "message": f"The feedback server failed: {e}"})

    def reply(self, status, obj):
        data = json.dumps(obj).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def json_body(self, body):
        try:
            obj = json.loads(body.decode("utf-8"))
        except (UnicodeDecodeError, ValueError):
            raise Refused(400, "bad_request", "The body is not JSON.")
        if not isinstance(obj, dict):
            raise Refused(400, "bad_request", "The body is not a JSON object.")
        return obj

    def signed(self, method, path, body):
        """The client id of a correctly signed request, or Refused with the code the client acts on."""
        cid = self.headers.get("X-BrameMex-Client")
        stamp = self.headers.get("X-BrameMex-Timestamp")
        sig = self.headers.get("X-BrameMex-Signature")
        if not cid or not stamp or not sig:
            raise Refused(401, "bad_signature", "The request is not signed.")
        with lock:
            client = state["clients"].get(cid)
        if client is None:
            raise Refused(401, "unknown_client", "This server does not know this PC's client key.")
        try:
            ts = int(stamp)
        except ValueError:
            raise Refused(401, "bad_signature", "The timestamp is not a number.")
        # Over the timestamp header as sent, as FeedbackSigner signs it.
        canonical = f"{method.upper()}\n{path}\n{stamp}\n{hashlib.sha256(body).hexdigest()}"
        want = hmac.new(client["secret"].encode("ascii"), canonical.encode("utf-8"), hashlib.sha256).hexdigest()
        if not (sig.isascii() and hmac.compare_digest(want, sig)):
            raise Refused(401, "bad_signature", "The request's signature does not match this PC's client key.")
        t = time.time() + skew
        if abs(t - ts) > WINDOW:
            raise Refused(401, "stale_timestamp", "This PC's clock differs too much from the server's.",
                          serverTime=int(t))
        with lock:
            if ts <= last.get(cid, 0):
                raise Refused(401, "stale_timestamp", "This PC's timestamp does not go up from its last request.",
                              serverTime=int(t))
            last[cid] = ts
        return cid

    def ping(self, method, path, body):
        return LIMITS

    def register(self, method, path, body):
        obj = self.json_body(body)
        program, pid, version = text(obj, "program"), text(obj, "id"), text(obj, "version", limit=64)
        cid, secret = secrets.token_hex(16), secrets.token_hex(32)
        issued = now_iso()
        with lock:
            state["clients"][cid] = {"secret": secret, "program": program, "id": pid,
                                     "version": version, "issuedAt": issued}
            save()
        return {"clientId": cid, "clientSecret": secret, "issuedAt": issued}

    def submit(self, method, path, body):
        cid = self.signed(method, path, body)
        r = self.json_body(body)
        kind = text(r, "kind")
        if kind not in KINDS:
            raise Refused(400, "bad_request", f"Reports of the kind '{kind}' are not taken.")
        title = text(r, "title", limit=500)
        for name in ("program", "programId", "version"):
            text(r, name)
        if not isinstance(r.get("body", ""), str):
            raise Refused(400, "bad_request", "'body' is not text.")
        files = r.get("attachments") or []
        if not isinstance(files, list):
            raise Refused(400, "bad_request", "'attachments' is not a list.")
        if len(files) > LIMITS["maxAttachments"]:
            raise Refused(413, "too_large", f"At most {LIMITS['maxAttachments']} files can go with a report.")
        total = 0
        for a in files:
            if not isinstance(a, dict) or a.get("contentType") not in TYPES or not isinstance(a.get("name"), str):
                raise Refused(400, "bad_request", "An attachment is not a PNG, JPEG or text file.")
            try:
                total += len(base64.b64decode(a.get("dataBase64", ""), validate=True))
            except (binascii.Error, TypeError, ValueError):
                raise Refused(400, "bad_request", f"\"{a['name']}\" is damaged.")
        if total > LIMITS["maxAttachmentBytes"]:
            raise Refused(413, "too_large", "The files are larger than the server takes.")
        text_bytes = len(body) - sum(len(a.get("dataBase64", "")) for a in files)
        if text_bytes > LIMITS["maxBodyBytes"]:
            raise Refused(413, "too_large", "The report's text is longer than the server takes.")
        host = self.headers.get("Host") or f"127.0.0.1:{self.server.server_address[1]}"
        base = path[: path.rstrip("/").rfind("/") + 1]
        # A retry of a report whose answer was lost (same client, clock reading, kind, title and
        # text) gets the ticket it already has.
        key = [cid, r.get("clientTime"), kind, title, r.get("body", "")]
        with lock:
            for old in state["reports"]:
                if old["key"] == key:
                    return self.ticket_reply(old)
            ticket = f"FB-{len(state['reports']) + 1:06d}"
            item = {"key": key, "client": cid, "ticket": ticket, "kind": kind, "title": title,
                    "program": r["program"], "status": "new", "submittedAt": now_iso(), "updatedAt": now_iso(),
                    "replies": [], "statusUrl": f"http://{host}{base}status/{ticket}",
                    # a report that comes with a licence is marked priority; the licence is kept as sent
                    "priority": isinstance(r.get("license"), dict), "report": r}
            state["reports"].append(item)
            save()
        return self.ticket_reply(item)

    @staticmethod
    def ticket_reply(item):
        return {"ticket": item["ticket"], "status": item["status"], "statusUrl": item["statusUrl"],
                "priority": item["priority"]}

    def mine(self, method, path, body):
        cid = self.signed(method, path, body)
        fields = ("ticket", "kind", "title", "program", "status", "submittedAt", "updatedAt", "replies",
                  "statusUrl", "priority", "fixedIn")
        with lock:
            items = [{f: t[f] for f in fields if f in t} for t in state["reports"] if t["client"] == cid]
        return {"items": items[::-1]}

    def status_page(self, ticket):
        with lock:
            t = next((t for t in state["reports"] if t["ticket"] == ticket), None)
        if t is None:
            raise Refused(404, "not_found", f"No ticket {ticket}.")
        self.reply(200, {k: t[k] for k in ("ticket", "kind", "title", "status", "submittedAt", "updatedAt", "replies")})


def main():
    global data_file, skew
    args = sys.argv[1:]
    if "--skew" in args:
        i = args.index("--skew")
        skew = float(args[i + 1])
        del args[i:i + 2]
    if "--data" in args:
        i = args.index("--data")
        data_file = args[i + 1]
        del args[i:i + 2]
    if data_file and os.path.exists(data_file):
        with open(data_file, encoding="utf-8") as f:
            state.update(json.load(f))
    port = int(args[0] if args else 0)
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"listening on http://127.0.0.1:{server.server_address[1]}/", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
