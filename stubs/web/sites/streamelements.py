# Stands in for StreamElements: the streamelements.com dashboard and login pages, and the
# api.streamelements.com/kappa/v2 calls the program's injected page script makes (the signed-in
# user's channels, uploads, overlays and the overlay link's channel token). Sign-in is a plain
# stand-in: settings["streamelements"]["user"] is signed in on the first visit (null: nobody), and
# the login page signs in any name. Settings: {"user": name|null, "channels": [{"provider",
# "username"}]} (default: a twitch and a kick channel named after the user).
import base64, hashlib, hmac, html, json, os, time, urllib.parse

HOSTS = ["streamelements.com", "api.streamelements.com"]
ORIGIN = "https://streamelements.com"
S = {"conf": {}, "auto": True, "tokens": {}, "users": {}, "channels": {}, "files": {}}
KEY = os.urandom(16)


def b64u(b):
    return base64.urlsafe_b64encode(b).rstrip(b"=").decode()


def oid():
    return os.urandom(12).hex()


def jwt(claims):
    head = b64u(b'{"alg":"HS256","typ":"JWT"}') + "." + b64u(json.dumps(claims).encode())
    return head + "." + b64u(hmac.new(KEY, head.encode(), hashlib.sha256).digest())


def setup(settings):
    S.update(conf=settings.get("streamelements", {}), auto=True)


def user(name):
    """The user's record, made on first sign-in with one channel (and its tokens) per provider."""
    if name not in S["users"]:
        chans = S["conf"].get("channels") or [{"provider": "twitch", "username": name}, {"provider": "kick", "username": name}]
        ids = []
        for c in chans:
            cid = oid()
            S["channels"][cid] = {"_id": cid, "provider": c["provider"], "username": c["username"], "owner": name,
                                  "apiToken": jwt({"channel": cid, "role": "overlay"}), "uploads": [], "overlays": []}
            tok = jwt({"user": name, "channel": cid, "iat": int(time.time())})
            S["tokens"][tok] = cid
            ids.append(cid)
        S["users"][name] = {"_id": oid(), "username": name, "channels": ids}
    return S["users"][name]


def token_of(name):
    return next(t for t, c in S["tokens"].items() if c == S["users"][name]["channels"][0])


def page(title, body, cookie=None, status=200, extra=None):
    h = {"Content-Type": "text/html; charset=utf-8"}
    if cookie: h["Set-Cookie"] = "se-token=" + cookie + "; Path=/; Max-Age=2592000; Secure; SameSite=Lax"
    h.update(extra or {})
    return status, h, "<!doctype html><html><head><meta charset=utf-8><title>%s</title></head><body>%s</body></html>" % (html.escape(title), body)


def site(req):
    tok = req.cookies.get("se-token")
    cur = S["tokens"].get(tok)
    name = S["channels"][cur]["owner"] if cur else None
    new = None
    if not name and S["auto"] and S["conf"].get("user"):
        S["auto"] = False
        name = S["conf"]["user"]
        user(name)
        new = token_of(name)
    if req.path == "/login":
        if req.method == "POST":
            f = req.form()
            name = (f.get("name") or "").strip()
            if not name: return page("Login", "<p>Name needed</p>", status=400)
            user(name)
            back = f.get("return") or "/dashboard"
            return page("Login", "", token_of(name), 302, {"Location": back if back.startswith("/") else "/dashboard"})
        back = html.escape(req.query.get("return", "/dashboard"))
        return page("Login", "<form method=post action=/login><input name=name placeholder=name>"
                    "<input type=hidden name=return value='%s'><button>Login</button></form>" % back, new)
    if req.path == "/dashboard":
        if not name: return 302, {"Location": "/login?return=%2Fdashboard"}, ""
        u = user(name)
        # each channel keeps its own session token in the page's storage
        store = "".join("localStorage.setItem(%s,%s);" % (json.dumps("se:token:" + c), json.dumps(t))
                        for t, c in S["tokens"].items() if c in u["channels"])
        names = ", ".join(html.escape(S["channels"][c]["provider"] + ":" + S["channels"][c]["username"]) for c in u["channels"])
        return page("Dashboard", "<h1>%s</h1><p>%s</p><script>%s</script>" % (html.escape(name), names, store), new)
    if req.path.startswith("/uploads/"):
        f = S["files"].get(req.path)
        return (200, {"Content-Type": f["type"]}, f["data"]) if f else page("Not found", "", status=404)
    if req.path.startswith("/overlay/"):
        p = req.path.split("/")
        ch = next((c for c in S["channels"].values() if len(p) > 3 and c["apiToken"] == p[3]), None)
        o = next((o for o in (ch or {}).get("overlays", []) if o["_id"] == p[2]), None)
        return page(o["name"], "<div id=overlay></div>") if o else page("Not found", "", status=404)
    return page("StreamElements", "<a href=/dashboard>Dashboard</a>", new)


def api(req):
    cors = {"Access-Control-Allow-Origin": ORIGIN, "Access-Control-Allow-Headers": "Authorization, Content-Type",
            "Access-Control-Allow-Methods": "GET, POST, PUT, OPTIONS"}

    def out(status, body):
        return status, dict(cors), body
    if req.method == "OPTIONS": return out(204, b"")
    auth = req.headers.get("Authorization") or ""
    me = S["tokens"].get(auth[7:]) if auth.startswith("Bearer ") else None
    if not me: return out(401, {"statusCode": 401, "error": "Unauthorized", "message": "No valid token"})
    owner = S["channels"][me]["owner"]
    p = req.path.strip("/").split("/")[2:] if req.path.startswith("/kappa/v2/") else []
    if p == ["users", "current"]:
        u = S["users"][owner]
        return out(200, {"_id": u["_id"], "username": owner,
                         "channels": [{k: S["channels"][c][k] for k in ("_id", "provider", "username")} for c in u["channels"]]})
    if p == ["channels", "me"]:
        return out(200, pub(S["channels"][me]))
    ch = S["channels"].get(p[1]) if len(p) > 1 else None
    if not ch: return out(404, {"statusCode": 404, "message": "Not found"})
    if ch["owner"] != owner: return out(403, {"statusCode": 403, "message": "Forbidden"})
    if p[0] == "channels" and p[2:] == ["details"]:
        return out(200, pub(ch))
    if p[0] == "uploads" and len(p) == 2:
        if req.method == "GET": return out(200, {"uploads": ch["uploads"]})
        if req.method == "POST":
            f = req.form().get("file")
            if not isinstance(f, dict): return out(400, {"statusCode": 400, "message": "file missing"})
            i = oid()
            path = "/uploads/%s/%s" % (i, f["filename"])
            S["files"][path] = f
            u = {"_id": i, "channel": ch["_id"], "name": f["filename"], "type": f["type"], "size": len(f["data"]),
                 "url": ORIGIN + urllib.parse.quote(path), "deleted": False, "createdAt": now()}
            ch["uploads"].append(u)
            return out(200, u)
    if p[0] == "overlays":
        if len(p) == 2 and req.method == "GET": return out(200, {"docs": ch["overlays"], "total": len(ch["overlays"])})
        try:
            body = json.loads(req.body or b"{}")
        except ValueError:
            return out(400, {"statusCode": 400, "message": "bad json"})
        if len(p) == 2 and req.method == "POST":
            o = dict(body, _id=oid(), channel=ch["_id"], createdAt=now(), updatedAt=now())
            ch["overlays"].append(o)
            return out(200, o)
        o = next((o for o in ch["overlays"] if len(p) == 3 and o["_id"] == p[2]), None)
        if o and req.method == "PUT":
            keep = {k: o[k] for k in ("_id", "channel", "createdAt")}
            o.clear()
            o.update(body, updatedAt=now(), **keep)
            return out(200, o)
    return out(404, {"statusCode": 404, "message": "Not found"})


def now():
    return time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime())


def pub(c):
    return {k: c[k] for k in ("_id", "provider", "username", "apiToken")}


def handle(req):
    return api(req) if req.host == "api.streamelements.com" else site(req)


def state():
    return {"users": list(S["users"]), "channels": [
        {"_id": c["_id"], "provider": c["provider"], "username": c["username"], "owner": c["owner"],
         "uploads": c["uploads"], "overlays": c["overlays"]} for c in S["channels"].values()]}
