#!/usr/bin/env python3
"""Stand-in for the NML user-management backend that HostShell calls (Backends:<name>, default "nml").

HostShell's Authenticate.cs and ChangePwd.cs POST to {Scheme}://{Host}:{Port}/{service}?host=..&atrn=..:
  user list:    body {"username":"ann"} (JSON, Authenticate) or username=ann& (form, ChangePwd)
  change_user:  username=ann&verb=unlock&pass_hash=<hex>&           -> stores user_password_hash
                username=ann&verb=device_password&pass_hash=<hex>&  -> stores user_password_device_hash
Answers are what NmlUserResponseFrame / NmlUpdateResponseFrame parse: status, error, action.data.*,
action.um_settings.*. Users are kept in a JSON file (a list of users, see nml_users.json); a changed
password hash is written back to that file.

    python3 stubs/nml_backend.py --port 6101 --users stubs/nml_users.json
"""
import argparse, json, os, threading
from http.server import HTTPServer, BaseHTTPRequestHandler
from urllib.parse import parse_qs

CHANGE_FIELDS = {"unlock": "user_password_hash", "device_password": "user_password_device_hash"}
lock = threading.Lock()


def load(path):
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def save(path, users):
    tmp = path + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(users, f, indent=2)
    os.replace(tmp, path)


def find(users, name):
    return next((u for u in users if u.get("username") == name), None)


def error(text):
    return {"status": "error", "error": text}


def user_list(user):
    data = {k: v for k, v in user.items() if k not in ("hash_alg", "salt")}
    alg, salt = user.get("hash_alg", ""), user.get("salt", "")
    settings = {"um_hash_alg": alg, "um_salt": salt, "um_netco_hash_alg": alg, "um_netco_salt": salt}
    return {"status": "ok", "error": "", "action": {"data": data, "um_settings": settings}}


def handle(path, req):
    name = req.get("username", "")
    verb = req.get("verb", "")
    with lock:
        users = load(path)
        user = find(users, name)
        if user is None:
            return error("user not found: " + name)
        if not verb:
            return user_list(user)
        field = CHANGE_FIELDS.get(verb)
        if field is None:
            return error("unknown change_user verb: " + verb)
        if not req.get("pass_hash"):
            return error("pass_hash is empty")
        user[field] = req["pass_hash"]
        save(path, users)
        data = {"_id": user.get("_id", 0), "username": name, "user_password_hash": user.get("user_password_hash", "")}
        return {"status": "ok", "error": "", "action": {"data": data}}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")
        if body.lstrip().startswith("{"):
            req = {k: str(v) for k, v in json.loads(body).items()}
        else:
            req = {k: v[0] for k, v in parse_qs(body, keep_blank_values=True).items()}
        answer = json.dumps(handle(self.server.users_path, req)).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


def main():
    ap = argparse.ArgumentParser(description="NML user backend stand-in")
    ap.add_argument("--port", type=int, default=6101)
    ap.add_argument("--users", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "nml_users.json"))
    a = ap.parse_args()
    server = HTTPServer(("127.0.0.1", a.port), Handler)
    server.users_path = a.users
    print("nml stand-in on 127.0.0.1:%d, users in %s" % (a.port, a.users), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
