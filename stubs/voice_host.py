#!/usr/bin/env python3
"""Stand-in for the Vosk download hosts (the engine archives and alphacephei.com's models), which can't
be reached here. Serves on 127.0.0.1 what VoiceInstaller downloads, each beside its SHA-256:

  GET /vosk-<system>-<version>.zip          the engine archive: <stem>/libvosk.so, the stand-in engine
                                            built by stubs/vosk/build.sh
  GET /vosk-model-small-en-us-0.15.zip      the model archive: <stem>/stub-model.conf pointing the
                                            stand-in engine at pocketsphinx's US English model
  GET /<file>.sha256                        "<hex digest>  <file>", as sha256sum writes it
  GET /bad/<file>, /bad/<file>.sha256       the same archive with a digest that doesn't match it

Run:  python3 stubs/voice_host.py [--port N]   (0 or none: a free port; the first line printed is
"port N"). Point the program at it with BRAMEMEX_VOICE_URL=http://127.0.0.1:N
"""
import argparse, hashlib, http.server, io, os, sys, zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
MODEL = "/usr/share/pocketsphinx/model/en-us"


def pack(name):
    """The archive a request names, packed from the stand-in engine or the model pointer file."""
    stem = name[:-4]
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as z:
        if stem.startswith("vosk-model-"):
            # Fixed dates, so the archive and its digest are the same bytes at every request.
            z.writestr(zipfile.ZipInfo(stem + "/stub-model.conf", (2024, 1, 1, 0, 0, 0)),
                       f"hmm {MODEL}/en-us\ndict {MODEL}/cmudict-en-us.dict\nlm {MODEL}/en-us.lm.bin\n")
            z.writestr(zipfile.ZipInfo(stem + "/README", (2024, 1, 1, 0, 0, 0)),
                       "Stand-in model: points the stand-in engine at pocketsphinx's US English model.\n")
        else:
            lib = os.path.join(HERE, "vosk", "libvosk.so")
            if not os.path.exists(lib):
                return None
            z.write(lib, stem + "/libvosk.so")
    return data.getvalue()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0].lstrip("/")
        bad = path.startswith("bad/")
        name = os.path.basename(path)
        digest_asked = name.endswith(".sha256")
        archive = name[:-7] if digest_asked else name
        body = pack(archive) if archive.startswith("vosk-") and archive.endswith(".zip") else None
        if body is None:
            self.send_error(404)
            return
        if digest_asked:
            digest = hashlib.sha256(body + (b"tampered" if bad else b"")).hexdigest()
            body = f"{digest}  {archive}\n".encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain" if digest_asked else "application/zip")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=0)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", parser.parse_args().port), Handler)
    print(f"port {server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
