#!/usr/bin/env python3
"""A stand-in for the UWP bridge (a device): its web API at
https://ADDRESS/engine/api/modbusbridge/{start|stop|ping|info}/read.php?data=JSON, as
ConnectionUWPBridgeBase calls it (the query form-decoded, as a web server reads it). `start` allows
the caller's public key on the bridge's SSH server (sshd, started by start.sh) and answers the
gateway port; the key holds the bridge until `stop`, or until it has neither started nor pinged
for leaseSeconds. `info` answers encrypted as the project's PasswordCryptor reads it with an empty
passphrase. Settings: bridge.json beside this file.
Usage: bridge.py SETTINGS CERT KEY AUTHORIZED_KEYS"""
import base64, json, os, ssl, subprocess, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

settings = json.load(open(sys.argv[1]))
cert, key, authorized_keys = sys.argv[2:5]
lock = threading.Lock()
holder = {"key": None, "seen": 0.0}

START = {"OK": 1, "ERR_BAD_REQ": 2, "ERR_INVALID_PWD": 3, "ERR_SSH_PORT": 6, "ERR_BRIDGE_BUSY": 7}
STATUS = {"OK": 1, "ERR_BAD_REQ": 2, "ERR_INVALID_PWD": 3, "ERR_BRIDGE_UNAVAILABLE": 4}


def allow(public_key):
    with open(authorized_keys, "w") as f:
        f.write(public_key + "\n" if public_key else "")
    os.chmod(authorized_keys, 0o644)


def encrypt(text):
    """AES-128-CBC, PKCS7, zero key (empty passphrase); the random 16-byte IV goes first."""
    iv = os.urandom(16)
    cipher = subprocess.run(["openssl", "enc", "-aes-128-cbc", "-K", "00" * 16, "-iv", iv.hex()],
                            input=text.encode(), capture_output=True, check=True).stdout
    return base64.b64encode(iv + cipher).decode()


def start(data):
    if data.get("Item1") != settings["password"]:
        return {"status": START["ERR_INVALID_PWD"]}
    try:
        public_key = base64.b64decode(data["Item2"]).decode().strip()
    except Exception:
        return {"status": START["ERR_BAD_REQ"]}
    if data.get("Item3") != settings["sshPort"]:
        return {"status": START["ERR_SSH_PORT"]}
    with lock:
        if holder["key"] not in (None, public_key) and time.time() - holder["seen"] < settings["leaseSeconds"]:
            return {"status": START["ERR_BRIDGE_BUSY"]}
        holder.update(key=public_key, seen=time.time())
        allow(public_key)
    return {"status": START["OK"], "gatewayport": settings["gatewayPort"]}


def stop_or_ping(action, data):
    if data.get("Item1") != settings["password"]:
        return {"status": STATUS["ERR_INVALID_PWD"]}
    with lock:
        if holder["key"] is None:
            return {"status": STATUS["ERR_BRIDGE_UNAVAILABLE"]}
        if action == "stop":
            holder.update(key=None)
            allow(None)
        else:
            holder["seen"] = time.time()
    return {"status": STATUS["OK"]}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = self.path.split("?", 1)
        action = parts[0].strip("/").split("/")[-2] if parts[0].endswith("/read.php") else ""
        fields = parse_qs(parts[1]) if len(parts) > 1 else {}
        try:
            data = json.loads(fields["data"][0]) if "data" in fields else {}
        except ValueError:
            data = None
        if action == "info":
            body = encrypt(json.dumps({"status": STATUS["OK"], "info": settings["info"]}))
        elif action not in ("start", "stop", "ping"):
            self.send_error(404)
            return
        elif data is None:
            body = json.dumps({"status": STATUS["ERR_BAD_REQ"]})
        else:
            body = json.dumps(start(data) if action == "start" else stop_or_ping(action, data))
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body.encode())

    def log_message(self, *args):
        pass


allow(None)
server = ThreadingHTTPServer((settings["address"], 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
