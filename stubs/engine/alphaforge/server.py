"""Stand-in for the DalbeNix server, for Linux builds and tests only; the engine stand-in installs it.

Standard library only, bound to 127.0.0.1. It answers /health, and downloads the models into the
models folder named in settings.json, a chunk at a time, by writing the files itself. It exits when
the process that started it is gone.
"""
import argparse
import json
import os
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
CHUNK = 256 * 1024
# name, size in chunks, the component it needs (None: always)
MODELS = [("matte.safetensors", 24, None), ("depth.safetensors", 16, None), ("sam3.1.pt", 8, "samdetect")]
state = {"running": False, "done": False, "percent": 0, "file": "", "error": ""}
lock = threading.Lock()


def download():
    try:
        with open(os.path.join(ROOT, "settings.json"), encoding="utf-8") as f:
            settings = json.load(f)
        folder = settings["models_dir"]
        wanted = [m for m in MODELS if m[2] is None or m[2] in settings.get("components", [])]
        total, written = sum(m[1] for m in wanted), 0
        os.makedirs(folder, exist_ok=True)
        for name, chunks, _ in wanted:
            path = os.path.join(folder, name)
            state["file"] = name
            # A complete file from an earlier run is kept, so a reinstall doesn't fetch it again.
            if not (os.path.exists(path) and os.path.getsize(path) == chunks * CHUNK):
                with open(path + ".part", "wb") as f:
                    for i in range(chunks):
                        f.write(bytes([i % 256]) * CHUNK)
                        state["percent"] = (written + i + 1) * 100 // total
                        time.sleep(0.02)
                os.replace(path + ".part", path)
            written += chunks
            state["percent"] = written * 100 // total
        state.update(done=True, file="")
    except Exception as e:  # reported to the page through /models/status
        state["error"] = str(e)
    finally:
        state["running"] = False


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/health":
            self.answer(200, {"ok": True})
        elif self.path == "/models/status":
            self.answer(200, dict(state))
        else:
            self.answer(404, {"error": "Unknown request: GET " + self.path})

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path != "/models/download":
            return self.answer(404, {"error": "Unknown request: POST " + self.path})
        with lock:
            if not state["running"]:
                state.update(running=True, done=False, percent=0, file="", error="")
                threading.Thread(target=download, daemon=True).start()
        self.answer(200, {"started": True})


def watch_parent(parent):
    while os.getppid() == parent:
        time.sleep(0.2)
    os._exit(0)


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    port = parser.parse_args().port
    threading.Thread(target=watch_parent, args=(os.getppid(),), daemon=True).start()
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("DalbeNix server on 127.0.0.1:%d" % port, flush=True)
    server.serve_forever()
