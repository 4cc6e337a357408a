#!/usr/bin/env python3
"""Stand-in for the outside HTTP services NorriMex Mapper talks to, for machines that cannot reach them.

One small server on loopback (Python standard library only) plays:
  * Supabase auth (a sign-in service, plain stand-in): /auth/v1/authorize, /auth/v1/token (pkce,
    refresh_token; PKCE and refresh tokens are checked for real), /auth/v1/logout. One user.
  * Supabase REST: the missions table (rows kept per user) and the releases table.
  * The licence server (rpc/ensure_license_row, rpc/consume_trial_mission): always refuses. Never PRO,
    the one trial mission already used, consume_trial_mission fails with trial_exhausted.
  * Billing (functions/v1/billing-checkout): answers unpaid with a payment page of its own; nothing
    turns a user PRO.
  * The Higgsfield image API (an image generator): checks the key from its own settings, answers
    "in_progress" once, then "completed" with an image it serves.
  * opentopodata's elevation API: a computed terrain, no data outside |lat| <= 60.
  * The satellite tile server: a blank tile for each tile asked.

Usage: standin_server.py [--port N] [--write-settings DIR] [--state FILE] [--parent PID]
  --write-settings DIR writes supabase.local.json and higgsfield.local.json pointing at this server.
  --state FILE keeps refresh tokens, missions and releases across restarts.
Prints "READY <port>" once it listens.
"""
import argparse, base64, hashlib, json, math, os, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

ANON_KEY = "standin-anon-key"
HIGGSFIELD_KEY_ID = "standin-key-id"
HIGGSFIELD_KEY_SECRET = "standin-key-secret"
USER = {"id": "6f1c2a9e-0000-4000-8000-standin00001", "email": "pilot@standin.local"}
TILE = base64.b64decode("/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABQODxIPDRQSEBIXFRQYHjIhHhwcHj0sLiQySUBMS0dARkVQWnNiUFVtVkVGZIhlbXd7gYKBTmCNl4x9lnN+gXz/2wBDARUXFx4aHjshITt8U0ZTfHx8fHx8fHx8fHx8fHx8fHx8fHx8fHx8fHx8fHx8fHx8fHx8fHx8fHx8fHx8fHx8fHz/wAARCAEAAQADASIAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAAAAT/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFgEBAQEAAAAAAAAAAAAAAAAAAAID/8QAFBEBAAAAAAAAAAAAAAAAAAAAAP/aAAwDAQACEQMRAD8AjAZJAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAf/2Q==")
IMAGE = base64.b64decode("iVBORw0KGgoAAAANSUhEUgAAAEAAAABAAQMAAACQp+OdAAAABGdBTUEAALGPC/xhBQAAACBjSFJNAAB6JgAAgIQAAPoAAACA6AAAdTAAAOpgAAA6mAAAF3CculE8AAAABlBMVEUqnY////+fQvxBAAAAAWJLR0QB/wIt3gAAAAd0SU1FB+oMChAxKD6IkxkAAAAPSURBVCjPY2AYBaOAfAAAAkAAAYzFq3cAAAAldEVYdGRhdGU6Y3JlYXRlADIwMjYtMTItMTBUMTY6NDk6NDArMDA6MDAddKKfAAAAJXRFWHRkYXRlOm1vZGlmeQAyMDI2LTEyLTEwVDE2OjQ5OjQwKzAwOjAwbCkaIwAAAABJRU5ErkJggg==")

lock = threading.Lock()
codes = {}            # auth code -> code_challenge
refresh_tokens = set()
access_tokens = set()
missions = {}         # mission id -> row {id, user_id, data}
releases = []         # rows {app, version, url, notes, required}
jobs = {}             # higgsfield request id -> polls answered
checkouts = {}        # order id -> "unpaid"
state_file = None


def save_state():
    if state_file:
        with open(state_file, "w") as f:
            json.dump({"refresh_tokens": sorted(refresh_tokens), "missions": missions, "releases": releases}, f)


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def issue_session():
    access, refresh = secrets.token_hex(16), secrets.token_hex(16)
    access_tokens.add(access)
    refresh_tokens.add(refresh)
    return {"access_token": access, "refresh_token": refresh, "expires_in": 3600, "token_type": "bearer", "user": USER}


def ground(lat, lng):
    """Terrain: a slope rising to the north-east plus a hill, in metres."""
    return round(700 + (lat + 6.92) * 5000 + (lng - 107.6) * 2000 + 25 * math.exp(-((lat + 6.917) ** 2 + (lng - 107.619) ** 2) / 1e-6), 1)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        if os.environ.get("STANDIN_VERBOSE"):
            sys.stderr.write("standin: " + fmt % args + "\n")

    def base(self):
        return "http://%s" % self.headers.get("Host", "127.0.0.1")

    def send(self, status, body=b"", ctype="application/json", headers=None):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(n) if n else b""
        try:
            return json.loads(raw or b"null")
        except ValueError:
            return None

    def bearer(self):
        auth = self.headers.get("Authorization", "")
        return auth[7:] if auth.startswith("Bearer ") else None

    def signed_in(self):
        with lock:
            return self.bearer() in access_tokens

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_DELETE(self):
        self.route("DELETE")

    def route(self, method):
        self.handle_route(method)
        if method != "GET":
            with lock:
                save_state()

    def handle_route(self, method):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        path = url.path
        data = self.body() if method != "GET" else None

        if path == "/auth/v1/authorize":
            code = secrets.token_hex(8)
            with lock:
                codes[code] = q.get("code_challenge", "")
            sep = "&" if "?" in q.get("redirect_to", "") else "?"
            return self.send(302, b"", "text/plain", {"Location": q.get("redirect_to", "/") + sep + urlencode({"code": code})})
        if path == "/auth/v1/token" and method == "POST":
            if self.headers.get("apikey") != ANON_KEY:
                return self.send(401, {"error": "invalid apikey"})
            data = data or {}
            with lock:
                if q.get("grant_type") == "pkce":
                    challenge = codes.pop(data.get("auth_code"), None)
                    verifier = data.get("code_verifier") or ""
                    if challenge is None or b64url(hashlib.sha256(verifier.encode()).digest()) != challenge:
                        return self.send(400, {"error": "invalid_grant", "error_description": "invalid flow state or code verifier"})
                    return self.send(200, issue_session())
                if q.get("grant_type") == "refresh_token":
                    if data.get("refresh_token") not in refresh_tokens:
                        return self.send(400, {"error": "invalid_grant", "error_description": "Invalid Refresh Token: Refresh Token Not Found"})
                    refresh_tokens.discard(data.get("refresh_token"))
                    return self.send(200, issue_session())
            return self.send(400, {"error": "unsupported_grant_type"})
        if path == "/auth/v1/logout":
            with lock:
                access_tokens.discard(self.bearer())
            return self.send(204)

        if path == "/rest/v1/releases":
            if method == "POST":
                with lock:
                    releases.extend(data if isinstance(data, list) else [data])
                return self.send(201, b"")
            app = q.get("app", "eq.")[3:]
            with lock:
                return self.send(200, [r for r in releases if r.get("app") == app])

        if path.startswith("/pay/"):
            return self.send(200, b"<html><body>Stand-in payment page: unpaid.</body></html>", "text/html")

        if path.startswith("/rest/v1/") or path.startswith("/functions/v1/"):
            if not self.signed_in():
                return self.send(401, {"message": "JWT expired"})
            if path == "/rest/v1/rpc/ensure_license_row":
                return self.send(200, {"is_pro": False, "trial_missions_used": 1})
            if path == "/rest/v1/rpc/consume_trial_mission":
                return self.send(400, {"code": "P0001", "message": "trial_exhausted"})
            if path == "/functions/v1/billing-checkout":
                order = secrets.token_hex(6)
                with lock:
                    checkouts[order] = "unpaid"
                return self.send(200, {"redirect_url": self.base() + "/pay/" + order})
            if path == "/rest/v1/missions":
                with lock:
                    if method == "GET":
                        user = q.get("user_id", "eq.")[3:]
                        return self.send(200, [{"data": r["data"]} for r in missions.values() if r["user_id"] == user == USER["id"]])
                    if method == "POST":
                        for row in data if isinstance(data, list) else [data]:
                            if row.get("user_id") != USER["id"]:
                                return self.send(403, {"message": "row-level security"})
                            missions[row["id"]] = row
                        return self.send(201, b"")
                    if method == "DELETE":
                        row = missions.get(q.get("id", "eq.")[3:])
                        if row and row["user_id"] == USER["id"]:
                            del missions[row["id"]]
                        return self.send(204)

        if path == "/higgsfield-ai/soul/v2/standard" and method == "POST":
            if self.headers.get("Authorization") != "Key %s:%s" % (HIGGSFIELD_KEY_ID, HIGGSFIELD_KEY_SECRET):
                return self.send(401, {"detail": "Invalid API key"})
            job = secrets.token_hex(6)
            with lock:
                jobs[job] = 0
            return self.send(200, {"request_id": job, "status": "queued", "status_url": self.base() + "/requests/" + job + "/status"})
        if path.startswith("/requests/") and path.endswith("/status"):
            job = path.split("/")[2]
            with lock:
                if job not in jobs:
                    return self.send(404, {"detail": "not found"})
                jobs[job] += 1
                done = jobs[job] > 1
            if not done:
                return self.send(200, {"status": "in_progress"})
            return self.send(200, {"status": "completed", "images": [{"url": self.base() + "/images/" + job + ".png"}]})
        if path.startswith("/images/"):
            return self.send(200, IMAGE, "image/png")

        if path == "/v1/srtm90m":
            results = []
            for loc in q.get("locations", "").split("|"):
                lat, lng = (float(v) for v in loc.split(","))
                results.append({"location": {"lat": lat, "lng": lng}, "elevation": ground(lat, lng) if abs(lat) <= 60 else None})
            return self.send(200, {"status": "OK", "results": results})

        if path.startswith("/tiles/"):
            return self.send(200, TILE, "image/jpeg")

        return self.send(404, {"message": "not found: " + path})


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--write-settings")
    parser.add_argument("--state")
    parser.add_argument("--parent", type=int, help="exit when this process is gone")
    args = parser.parse_args()
    global state_file
    state_file = args.state
    if state_file and os.path.exists(state_file):
        with open(state_file) as f:
            saved = json.load(f)
        refresh_tokens.update(saved["refresh_tokens"])
        missions.update(saved["missions"])
        releases.extend(saved["releases"])
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    port = server.server_address[1]
    if args.write_settings:
        base = "http://127.0.0.1:%d" % port
        with open(os.path.join(args.write_settings, "supabase.local.json"), "w") as f:
            json.dump({"url": base, "anonKey": ANON_KEY}, f)
        with open(os.path.join(args.write_settings, "higgsfield.local.json"), "w") as f:
            json.dump({"apiKeyId": HIGGSFIELD_KEY_ID, "apiKeySecret": HIGGSFIELD_KEY_SECRET}, f)
    if args.parent:
        def watch():
            while True:
                try:
                    os.kill(args.parent, 0)
                except OSError:
                    os._exit(0)
                threading.Event().wait(1)
        threading.Thread(target=watch, daemon=True).start()
    print("READY %d" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
