# Stands in for Streamlabs (streamlabs.com): the dashboard (with its csrf-token meta) and login
# pages, and the /api/v5 calls the program's injected page script makes: the alert box settings,
# its variations and the media gallery (a new file is processing until the next listing). The API
# checks the session cookie, and the page's csrf token on writes. Sign-in is a plain stand-in:
# settings["streamlabs"]["user"] is signed in on the first visit (null: nobody), and the login
# page signs in any name.
import html, json, os, urllib.parse, uuid

HOSTS = ["streamlabs.com"]
ORIGIN = "https://streamlabs.com"
S = {"conf": {}, "auto": True, "sessions": {}, "gallery": [], "files": {}, "box": {}, "vars": {}}


def setup(settings):
    S.update(conf=settings.get("streamlabs", {}), auto=True)
    sec = lambda p, **kw: dict({p + "_enabled": False, p + "_layout": "above", p + "_image_href": "", p + "_sound_href": "",
                                p + "_message_template": "{name}", p + "_alert_duration": 8000}, **kw)
    S["box"] = {"global": {"tipping": sec("donation", show_donation_message=True)},
                "platforms": {"twitch": {"follows": sec("follow"), "subscriptions": sec("sub", show_resub_message=True),
                                         "raids": sec("raid")},
                              "kick": {"follows": sec("kick_follow"), "subscriptions": sec("kick_sub")}}}
    var = lambda cond: {"uuid": str(uuid.uuid4()), "name": cond.title().replace("_", " "), "condition": cond,
                        "conditions": [], "conditionData": 1, "type": "subscription", "paused": False, "settings": {}}
    S["vars"] = {"donation_variations": [], "sub_variations": [var("MIN_MONTHS_SUBSCRIBED"), var("GIFT_SUB")],
                 "kick_sub_variations": [var("MIN_MONTHS_SUBSCRIBED"), var("GIFT_SUB")]}
    S["widget"] = uuid.uuid4().hex


def page(title, body, head="", sid=None, status=200, extra=None):
    h = {"Content-Type": "text/html; charset=utf-8"}
    if sid: h["Set-Cookie"] = "sl_session=" + sid + "; Path=/; Max-Age=2592000; Secure; HttpOnly; SameSite=Lax"
    h.update(extra or {})
    return status, h, "<!doctype html><html><head><meta charset=utf-8><title>%s</title>%s</head><body>%s</body></html>" % (html.escape(title), head, body)


def sign_in(name):
    sid = uuid.uuid4().hex
    S["sessions"][sid] = {"user": name, "csrf": uuid.uuid4().hex}
    return sid


def merge(dst, src):
    for k, v in src.items():
        if isinstance(v, dict) and isinstance(dst.get(k), dict): merge(dst[k], v)
        else: dst[k] = v


def api(req, sess, p):
    if not sess: return 401, {}, {"message": "Unauthenticated."}
    if req.method != "GET" and req.headers.get("X-CSRF-TOKEN") != sess["csrf"]: return 419, {}, {"message": "CSRF token mismatch."}
    try:
        body = json.loads(req.body) if req.body and "json" in (req.headers.get("Content-Type") or "") else {}
    except ValueError:
        return 400, {}, {"message": "bad json"}
    if p == "widgets/alert-box":
        if req.method == "PUT":
            merge(S["box"], {k: v for k, v in body.items() if k in ("global", "platforms")})
            return 200, {}, {"success": True}
        return 200, {}, {"success": True, "data": {"settings": S["box"], "widget_url": ORIGIN + "/alert-box/v3/" + S["widget"]}}
    if p == "widgets/alert-box/variations":
        if req.method == "POST":
            v = dict(body, uuid=str(uuid.uuid4()))
            S["vars"].setdefault((body.get("type") or "donation") + "_variations", []).append(v)
            return 200, {}, {"success": True, "data": v}
        return 200, {}, {"success": True, "data": S["vars"]}
    if p.startswith("widgets/alert-box/variations/") and req.method == "PUT":
        u = p.rsplit("/", 1)[1]
        for lst in S["vars"].values():
            for i, v in enumerate(lst):
                if v["uuid"] == u:
                    lst[i] = dict(body, uuid=u)
                    return 200, {}, {"success": True, "data": lst[i]}
        return 404, {}, {"message": "No such variation"}
    if p == "modules/media/gallery/files":
        if req.method == "POST":
            got = [f for k, f in req.form().items() if k.startswith("files") and isinstance(f, dict)]
            if not got: return 422, {}, {"message": "files missing"}
            new = []
            for f in got:
                i = len(S["gallery"]) + 1
                S["files"][i] = f
                new.append({"id": i, "filename": f["filename"], "type": f["type"], "size": len(f["data"]), "processing": True, "polls": 0})
            S["gallery"] += new
            return 200, {}, {"success": True, "data": [shown(g) for g in new]}
        for g in S["gallery"]:
            g["polls"] += 1
            if g["polls"] > 1 and g["processing"]:
                g.update(processing=False, url=ORIGIN + "/media/%d/%s" % (g["id"], urllib.parse.quote(g["filename"])))
        return 200, {}, {"success": True, "data": {"files": [shown(g) for g in S["gallery"]]}}
    return 404, {}, {"message": "Not found"}


def shown(g):
    return {k: v for k, v in g.items() if k != "polls"}


def handle(req):
    sid = req.cookies.get("sl_session")
    sess = S["sessions"].get(sid)
    new = None
    if not sess and S["auto"] and S["conf"].get("user"):
        S["auto"] = False
        new = sign_in(S["conf"]["user"])
        sess = S["sessions"][new]
    if req.path.startswith("/api/v5/"):
        st, h, body = api(req, sess, req.path[8:].rstrip("/"))
        return st, dict(h, **({"Set-Cookie": "sl_session=" + new + "; Path=/; Max-Age=2592000; Secure; HttpOnly"} if new else {})), body
    if req.path == "/login":
        if req.method == "POST":
            name = (req.form().get("name") or "").strip()
            if not name: return page("Login", "<p>Name needed</p>", status=400)
            return page("Login", "", sid=sign_in(name), status=302, extra={"Location": "/dashboard"})
        return page("Login", "<form method=post action=/login><input name=name placeholder=name><button>Log in</button></form>", sid=new)
    if req.path == "/dashboard":
        if not sess: return 302, {"Location": "/login"}, ""
        return page("Dashboard", "<h1>%s</h1><div id=app></div>" % html.escape(sess["user"]),
                    '<meta name="csrf-token" content="%s">' % sess["csrf"], sid=new)
    if req.path.startswith("/media/"):
        try:
            f = S["files"][int(req.path.split("/")[2])]
            return 200, {"Content-Type": f["type"]}, f["data"]
        except (KeyError, ValueError, IndexError):
            return page("Not found", "", status=404)
    if req.path == "/alert-box/v3/" + S.get("widget", "-"):
        return page("Alert Box", "<div id=alertbox></div>")
    return page("Streamlabs", "<a href=/dashboard>Dashboard</a>", sid=new)


def state():
    return {"users": sorted({s["user"] for s in S["sessions"].values()}), "gallery": [shown(g) for g in S["gallery"]],
            "alert_box": S["box"], "variations": S["vars"]}
