#!/usr/bin/env python3
# Stand-in for the game's sign-in and world web service (the host in Reality.ROOTURL). It is a plain
# HTTP server on 127.0.0.1, python3 standard library only, that answers the calls the game makes
# (accounts, tokens, shared worlds, ratings, friends, cuboids, server states, scores, faces) from
# what it was sent and what it stored. It is not the real service. New accounts are made at their
# first login and get the unpaid plan "Trial". Everything it keeps is in the --data folder
# (state.json, uploaded cuboids and world zips; faces are read from faces/<user>.png there).
# With --storage (an Azure storage connection string, e.g. UseDevelopmentStorage=true for Azurite)
# a world a user uploads is also put into that blob storage, where cloud servers fetch it:
# container <owner in lower case>, blob <slot> (Azure Blob REST API, SharedKey auth), and a world a
# user downloads (get_world) is taken from there, as the cloud server that played it last saved it.
#
#   python3 stubs/WebService/webservice.py --port 8080 --data /tmp/webservice [--cloud-password X]
#       [--storage CONNECTIONSTRING]
#
# Then put "rooturl = http://127.0.0.1:8080/" (with the closing "/") in the config file given to
# the game with -config; cloud servers send that file's cloud_password, which must equal
# --cloud-password (default empty). With --port 0 a free port is chosen; the first line printed is
# "listening on 127.0.0.1:<port>".
import argparse
import base64
import email.parser
import email.utils
import hashlib
import hmac
import email.policy
import json
import os
import random
import secrets
import sys
import threading
import time
import urllib.error
import urllib.request
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlsplit

FRESH = 60  # seconds a server's last report counts as current

lock = threading.Lock()
state = {}
datadir = "."
cloud_password = ""
storage = None  # (account, key, blob endpoint) from --storage


def load():
    global state
    path = os.path.join(datadir, "state.json")
    if os.path.exists(path):
        with open(path) as f:
            state = json.load(f)
    for k, v in (("accounts", {}), ("tokens", {}), ("worlds", []), ("cubes", []),
                 ("servers", {}), ("nextid", 1)):
        state.setdefault(k, v)


def save():
    path = os.path.join(datadir, "state.json")
    with open(path + ".tmp", "w") as f:
        json.dump(state, f)
    os.replace(path + ".tmp", path)


def newid():
    n = state["nextid"]
    state["nextid"] = n + 1
    return n


def filepath(kind, n, ext):
    d = os.path.join(datadir, kind)
    os.makedirs(d, exist_ok=True)
    return os.path.join(d, "%d%s" % (n, ext))


def jresponse(result, info, token="", data="", hubs="", plan="", score=0):
    return {"result": result, "info": info, "token": token, "data": data, "hubs": hubs,
            "plan": plan, "score": score}


def sresponse(result, info, host="", data="", isgame=False):
    return {"result": result, "info": info, "host": host, "data": data, "isgame": isgame}


def token_user(q):
    """The user when the token was issued to him, else None."""
    user = q.get("user", q.get("owner", ""))
    if user and state["tokens"].get(q.get("token", "")) == user:
        return user
    return None


def find_world(owner, slot):
    for w in state["worlds"]:
        if w["owner"] == owner and str(w["slot"]) == str(slot):
            return w
    return None


def world_entry(w):
    return {"name": w["name"], "owner": w["owner"], "slot": w["slot"]}


def add_world(owner, name, settings, isprivate, guestmode):
    slot = 1 + max([w["slot"] for w in state["worlds"] if w["owner"] == owner] or [0])
    w = {"id": newid(), "owner": owner, "slot": slot, "name": name, "settings": settings,
         "isprivate": isprivate, "guestmode": guestmode, "ratings": {}, "status": "",
         "size": 0, "hasdata": False}
    state["worlds"].append(w)
    return w


def isgame(w):
    try:
        return bool(json.loads(w["settings"]).get("misc", {}).get("story"))
    except (ValueError, AttributeError):
        return False


def fresh_servers(region=None):
    now = time.time()
    return [s for s in state["servers"].values()
            if now - s["time"] < FRESH and (region is None or s["region"] == region)]


def hubs_string():
    hubs = [s for s in fresh_servers() if s["state"] == "hub"]
    if not hubs:
        return ""
    return ",".join(s["host"] for s in hubs) + ",load=%d" % sum(s["users"] for s in hubs)


def can_see(user, w):
    if w["isprivate"] != "True" or w["owner"] == user:
        return True
    return user in state["accounts"].get(w["owner"], {}).get("friends", [])


# ---- calls -------------------------------------------------------------------------------

def user_check(q):
    user = q.get("user", "")
    acc = state["accounts"].get(user)
    if "pass" not in q:
        if token_user(q) is None:
            return jresponse(False, "Invalid token for %s" % user)
        return jresponse(True, "Token ok", score=acc["score"])
    if not user:
        return jresponse(False, "User name required")
    if acc is None:
        acc = {"pass": q["pass"], "plan": "Trial", "score": 0, "friends": []}
        state["accounts"][user] = acc
    elif acc["pass"] != q["pass"]:
        return jresponse(False, "Wrong password for %s" % user)
    token = secrets.token_hex(16)
    state["tokens"][token] = user
    mine = [world_entry(w) for w in state["worlds"] if w["owner"] == user]
    return jresponse(True, "Welcome %s" % user, token, json.dumps({"list": mine}), hubs_string(),
                     acc["plan"], acc["score"])


def user_cmd(q):
    user = token_user(q)
    if user is None:
        return jresponse(False, "Please login again")
    acc = state["accounts"][user]
    cmd = q.get("cmd", "")
    if cmd == "friend_add":
        friend = q.get("friend", "")
        if friend not in state["accounts"]:
            return jresponse(False, "No such user %s" % friend)
        if friend not in acc["friends"]:
            acc["friends"].append(friend)
        return jresponse(True, "%s is now your friend" % friend)
    if cmd == "friends_get":
        return jresponse(True, "%d friends" % len(acc["friends"]), data=",".join(acc["friends"]))
    if cmd == "friends_worlds":
        friend = q.get("friend", "")
        found = [world_entry(w) for w in state["worlds"] if w["owner"] == friend and can_see(user, w)]
        return jresponse(True, "%d worlds" % len(found), data=json.dumps({"list": found}))
    if cmd == "get_world":
        w = find_world(user, q.get("slot", ""))
        path = filepath("worlds", w["id"], ".zip") if w else ""
        if w and storage is not None:
            # the blob is the world as a cloud server last saved it; without it, the uploaded zip
            try:
                data = get_blob(user, w["slot"])
                with open(path, "wb") as f:
                    f.write(data)
            except OSError:
                pass
        if not w or not os.path.exists(path):
            return ("missing", "No stored world for slot %s" % q.get("slot", ""))
        return ("file", path)
    return jresponse(False, "Unknown command %s" % cmd)


def user_upload(q, form):
    user = token_user(q)
    if user is None:
        return sresponse(False, "Please login again")
    if "file" not in form:
        return sresponse(False, "No file sent")
    w = add_world(user, q.get("name", ""), q.get("settings", ""), "False", "")
    if storage is not None:
        try:
            put_blob(user, w["slot"], form["file"])
        except (OSError, urllib.error.URLError) as e:
            state["worlds"].remove(w)
            return sresponse(False, "Blob storage refused the world: %s" % e)
    with open(filepath("worlds", w["id"], ".zip"), "wb") as f:
        f.write(form["file"])
    w["hasdata"] = True
    return sresponse(True, "Uploaded %s" % w["name"], data=str(w["slot"]))


def parse_storage(conn):
    """(account, key bytes, blob endpoint) of an Azure storage connection string."""
    kv = dict(p.split("=", 1) for p in conn.split(";") if "=" in p)
    if kv.get("UseDevelopmentStorage", "").lower() == "true":
        kv = {"AccountName": "devstoreaccount1",
              "AccountKey": "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/"
                            "K1SZFPTOtr/KBHBeksoGMGw==",
              "BlobEndpoint": "http://127.0.0.1:10000/devstoreaccount1"}
    account = kv["AccountName"]
    endpoint = kv.get("BlobEndpoint") or "%s://%s.blob.%s" % (
        kv.get("DefaultEndpointsProtocol", "https"), account, kv.get("EndpointSuffix", "core.windows.net"))
    return account, base64.b64decode(kv["AccountKey"]), endpoint.rstrip("/")


def blob_request(path, query, headers, body=None, method="PUT"):
    """A request to the blob service signed with the account's shared key, giving the answer's
    body; raises on a refusal."""
    account, key, endpoint = storage
    url = endpoint + "/" + quote(path) + ("?" + "&".join("%s=%s" % kv for kv in query) if query else "")
    headers = dict(headers, **{"x-ms-date": email.utils.formatdate(usegmt=True),
                               "x-ms-version": "2019-02-02"})
    canon_headers = "".join("%s:%s\n" % (k, v) for k, v in sorted(headers.items()))
    resource = "/%s%s" % (account, urlsplit(url).path) + "".join(
        "\n%s:%s" % kv for kv in sorted(query))
    ctype = "application/octet-stream"
    sign = "\n".join([method, "", "", str(len(body)) if body else "", "", ctype, "", "", "", "", "", "",
                      canon_headers + resource])
    mac = base64.b64encode(hmac.new(key, sign.encode(), hashlib.sha256).digest()).decode()
    req = urllib.request.Request(url, data=body, method=method, headers=dict(
        headers, Authorization="SharedKey %s:%s" % (account, mac), **{"Content-Type": ctype}))
    with urllib.request.urlopen(req) as r:
        return r.read()


def put_blob(owner, slot, data):
    """Puts data as blob <slot> in container <owner> (lower case), making the container if new."""
    try:
        blob_request(owner.lower(), [("restype", "container")], {})
    except urllib.error.HTTPError as e:
        if e.code != 409:  # 409: the container is there already
            raise
    blob_request("%s/%s" % (owner.lower(), slot), [], {"x-ms-blob-type": "BlockBlob"}, data)


def get_blob(owner, slot):
    """The bytes of blob <slot> in container <owner> (lower case)."""
    return blob_request("%s/%s" % (owner.lower(), slot), [], {}, method="GET")


def user_face(q):
    user = q.get("user", "")
    faces = os.path.join(datadir, "faces")
    if os.path.isdir(faces) and user + ".png" in os.listdir(faces):
        return ("file", os.path.join(faces, user + ".png"))
    return ("missing", "No face for %s" % user)


def user_score(q):
    if q.get("pass", "") != cloud_password:
        return jresponse(False, "Bad cloud password")
    acc = state["accounts"].get(q.get("user", ""))
    if acc is None:
        return jresponse(False, "No such user")
    points = int(q.get("points", "0"))
    acc["score"] = max(0, acc["score"] - points)
    by = state["accounts"].get(q.get("by", ""))
    if by is not None:
        by["score"] += points
    return jresponse(True, "Score of %s is %d" % (q["user"], acc["score"]), score=acc["score"])


def worlds_create(q):
    user = token_user(q)
    if user is None:
        return sresponse(False, "Please login again")
    if not q.get("name", ""):
        return sresponse(False, "World name required")
    w = add_world(user, q["name"], q.get("settings", ""), q.get("isprivate", "False"),
                  q.get("guestmode", ""))
    return sresponse(True, "Created %s" % w["name"], data=str(w["slot"]))


def worlds_delete(q):
    user = token_user(q)
    if user is None:
        return sresponse(False, "Please login again")
    w = find_world(user, q.get("slot", ""))
    if w is None:
        return sresponse(False, "No such world")
    state["worlds"].remove(w)
    path = filepath("worlds", w["id"], ".zip")
    if os.path.exists(path):
        os.remove(path)
    return sresponse(True, "Deleted %s" % w["name"])


def worlds_rating(q):
    user = token_user(q)
    if user is None:
        return sresponse(False, "Please login again")
    w = find_world(q.get("wuser", ""), q.get("wslot", ""))
    if w is None:
        return sresponse(False, "No such world")
    w["ratings"][user] = int(q.get("score", "0"))
    r = w["ratings"].values()
    return sresponse(True, "Rated %s, average %.1f of %d" % (w["name"], sum(r) / len(r), len(r)))


def worlds_status(q):
    if q.get("pass", "") != cloud_password:
        return sresponse(False, "Bad cloud password")
    w = find_world(q.get("owner", ""), q.get("slot", ""))
    if w is None:
        return sresponse(False, "No such world")
    w["status"] = q.get("status", "")
    w["size"] = int(q.get("size", "0"))
    if w["status"] == "uploaded":
        w["hasdata"] = True
        # the world is back in storage: the server that held it no longer runs it
        for s in state["servers"].values():
            if s["ownerslot"] == "%s/%s" % (w["owner"], w["slot"]):
                s["ownerslot"] = ""
    return sresponse(True, "Status %s" % w["status"])


def servers_set(q):
    if q.get("pass", "") != cloud_password:
        return sresponse(False, "Bad cloud password")
    host = q.get("host", "")
    s = state["servers"].get(host)
    if q.get("state") == "get":
        return sresponse(True, s["state"] if s else "idle")
    if s is None:
        s = {"host": host, "pending": "", "ownerslot": ""}
        state["servers"][host] = s
    s.update(state=q.get("state", ""), users=int(q.get("users", "0")), map=q.get("map", ""),
             timer=int(q.get("timer", "0")), region=q.get("region", ""),
             maxusers=int(q.get("maxusers", "0")), reason=q.get("reason", ""), time=time.time())
    if s["state"] in ("idle", "restarting", "assignfailed", "donotuse"):
        s["ownerslot"] = ""
    if s["state"] == "idle" and s["pending"]:
        owner, slot = s["pending"].split("/", 1)
        s["ownerslot"], s["pending"] = s["pending"], ""
        w = find_world(owner, slot)
        if w is not None:
            info = "assigned" if w["hasdata"] else "assigned_create"
            return sresponse(True, info, "%s/%s" % (owner, slot), w["settings"], isgame(w))
        s["ownerslot"] = ""
    return sresponse(True, s["state"])


def servers_getidle(q):
    user = q.get("user", "")
    acc = state["accounts"].get(user)
    if acc is None or acc["pass"] != q.get("pass", ""):
        return sresponse(False, "Login failed for %s" % user)
    w = find_world(q.get("worlduser", ""), q.get("slot", ""))
    if w is None or not can_see(user, w):
        return sresponse(False, "No such world")
    ownerslot = "%s/%s" % (w["owner"], w["slot"])
    servers = fresh_servers(q.get("region", "us"))
    for s in servers:
        if ownerslot in (s["ownerslot"], s["pending"]):
            return sresponse(True, "running", s["host"])
    for s in servers:
        if s["state"] == "idle" and not s["pending"] and not s["ownerslot"]:
            s["pending"] = ownerslot
            return sresponse(True, "assigning", s["host"])
    return sresponse(False, "No idle servers, try again soon")


def loaded_worlds(region=None, states=("userloaded",)):
    for s in fresh_servers(region):
        if s["state"] in states and s["ownerslot"]:
            w = find_world(*s["ownerslot"].split("/", 1))
            if w is not None:
                yield s, w


def servers_find(q):
    hosts = [{"host": s["host"], "user": w["owner"], "slot": w["slot"],
              "type": "game" if isgame(w) else "world", "name": w["name"]}
             for s, w in loaded_worlds() if w["isprivate"] != "True"]
    return sresponse(True, "%d hosts" % len(hosts), data=json.dumps({"list": hosts}))


def games_list(q):
    games = {}
    # a game server reports "lobby" while it waits for players, then "ingame"
    for s, w in loaded_worlds(q.get("region", "us"), ("lobby", "ingame")):
        if not isgame(w):
            continue
        g = games.setdefault(w["name"], {"game": w["name"], "servers": [], "nusers": 0,
                                         "maxusers": 0, "info": s["map"], "eta": s["timer"]})
        g["servers"].append(s["host"])
        g["nusers"] += s["users"]
        g["maxusers"] += s["maxusers"]
    return {"result": True, "list": list(games.values())}


def cube_upload(q, form):
    user = form.get("user", b"").decode()
    acc = state["accounts"].get(user)
    if acc is None or acc["pass"] != form.get("pass", b"").decode():
        return sresponse(False, "Login failed for %s" % user)
    name = form.get("name", b"").decode()
    if not name or "file" not in form:
        return sresponse(False, "Cuboid name and file required")
    c = {"id": newid(), "owner": user, "name": name, "desc": form.get("desc", b"").decode()}
    with open(filepath("cubes", c["id"], ".blk"), "wb") as f:
        f.write(form["file"])
    with open(filepath("cubes", c["id"], ".png"), "wb") as f:
        f.write(form.get("thumb", b""))
    state["cubes"] = [x for x in state["cubes"] if not (x["owner"] == user and x["name"] == name)]
    state["cubes"].append(c)
    return sresponse(True, "Shared cuboid %s" % name)


def cube_search(q):
    words = q.get("search", "").lower()
    found = [c for c in reversed(state["cubes"])
             if words in (c["name"] + " " + c["desc"] + " " + c["owner"]).lower()]
    size = int(q.get("pagesize", "12"))
    page = int(q.get("page", "0"))
    found = found[page * size:(page + 1) * size]
    return {"list": [{"owner": c["owner"], "name": c["name"], "desc": c["desc"]} for c in found]}


def cube_file(q, ext):
    user = q.get("user", "")
    if q.get("random") == "true":
        mine = [c for c in state["cubes"] if c["owner"] == user]
        found = [random.choice(mine or state["cubes"])] if state["cubes"] else []
    else:
        found = [c for c in state["cubes"] if c["owner"] == user and c["name"] == q.get("file")]
    if not found:
        return ("missing", "No such cuboid")
    return ("file", filepath("cubes", found[0]["id"], ext))


GET = {
    "user/check.ashx": user_check,
    "user/cmd.ashx": user_cmd,
    "user/face.ashx": user_face,
    "user/score.ashx": user_score,
    "worlds/create.ashx": worlds_create,
    "worlds/delete.ashx": worlds_delete,
    "worlds/rating.ashx": worlds_rating,
    "worlds/status.ashx": worlds_status,
    "servers/set.ashx": servers_set,
    "servers/getidle.ashx": servers_getidle,
    "servers/find.ashx": servers_find,
    "games/list.ashx": games_list,
    "cube/search.ashx": cube_search,
    "cube/cuboidimage.ashx": lambda q: cube_file(q, ".png"),
    "cube/cuboidfile.ashx": lambda q: cube_file(q, ".blk"),
}
POST = {
    "user/cmd_upload.ashx": user_upload,
    "cube/upload.ashx": cube_upload,
}


def parse_form(ctype, body):
    """multipart/form-data fields as name -> bytes."""
    msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
        b"Content-Type: " + ctype.encode() + b"\r\n\r\n" + body)
    form = {}
    if msg.is_multipart():
        for part in msg.iter_parts():
            name = part.get_param("name", header="content-disposition")
            if name:
                form[name] = part.get_payload(decode=True) or b""
    return form


class Handler(BaseHTTPRequestHandler):
    def answer(self, calls, form=None):
        path, _, query = self.path.partition("?")
        q = {k: v[0] for k, v in parse_qs(query, keep_blank_values=True).items()}
        call = calls.get(path.lstrip("/").lower())
        if call is None:
            return self.reply(404, b"no such call\n", "text/plain")
        with lock:
            try:
                r = call(q) if form is None else call(q, form)
            except (ValueError, KeyError) as e:
                r = ("bad", "Bad request %s" % e)
            save()
        if isinstance(r, dict):
            return self.reply(200, json.dumps(r).encode(), "application/json")
        kind, what = r
        if kind == "file":
            with open(what, "rb") as f:
                return self.reply(200, f.read(), "application/octet-stream")
        self.reply(404 if kind == "missing" else 400, (what + "\n").encode(), "text/plain")

    def reply(self, code, body, ctype):
        # HTTP/1.0, the end of the body marked by closing the connection, and a JSON reply with no
        # line end: the game reads one line and never closes the response, and mono hands the
        # connection back only when a read has met the end of the body. With a Content-Length or
        # a line end, mono keeps each connection and the third call to the service times out.
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        self.answer(GET)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        self.answer(POST, parse_form(self.headers.get("Content-Type", ""), body))

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.command, self.path.split("?")[0]))


def main():
    global datadir, cloud_password, storage
    p = argparse.ArgumentParser(description="Stand-in for the game's web service")
    p.add_argument("--port", type=int, default=8080)
    p.add_argument("--data", default="webservice-data")
    p.add_argument("--cloud-password", default="")
    p.add_argument("--storage", help="storage connection string: uploaded worlds go to its blobs")
    a = p.parse_args()
    datadir, cloud_password = a.data, a.cloud_password
    if a.storage:
        storage = parse_storage(a.storage)
    os.makedirs(datadir, exist_ok=True)
    load()
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
