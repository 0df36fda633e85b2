"""Stands in for twitch.tv (www.twitch.tv, dashboard.twitch.tv): the parts the program's Twitch
uploads use. Sign-in is a plain stand-in: settings["twitch"]["user"] is signed in on the first visit
(null: nobody; once the browser has come back with that sign-in, later visits without it are
nobody's), /login signs one in by name; the login cookie on .twitch.tv names the user. The
creator dashboard's channel settings page uploads the profile picture, profile banner and video
player banner through a file input opened by a click; the About page edits panels (image, title,
link) in edit mode. state() lists the signed-in users and what each channel received."""
import html, itertools, json, threading

HOSTS = ["www.twitch.tv", "dashboard.twitch.tv"]
LK = threading.Lock()
T = {"user": None, "given": False}
SIGNED, CH, IMG, PIMG = set(), {}, {}, {}   # signed-in names; channel -> {kind: image, "panels": [...]}; id -> (type, data); panel images by url
IDS = itertools.count(1)
KINDS = {"profile-picture": "Profile Picture", "profile-banner": "Profile Banner", "video-player-banner": "Video Player Banner"}


def setup(settings):
    T["user"] = (settings.get("twitch") or {}).get("user")


def sign_in(name):
    SIGNED.add(name)
    return {"Set-Cookie": "login=%s; Domain=twitch.tv; Path=/" % name}


def who(req):
    n = req.cookies.get("login", "")
    return n if n in SIGNED else ""


def channel(name):
    return CH.setdefault(name, {"panels": []})


def page(title, body, script=""):
    return ("<!doctype html><html><head><meta charset=utf-8><title>%s</title></head><body>%s<script>"
            "async function post(u,b){var r=await fetch(u,{method:'POST',body:b,credentials:'include'});var j=await r.json();if(!r.ok)throw new Error(j.error||r.status);return j;}"
            "function pick(inp,al,done){inp.onchange=async function(){var fd=new FormData();fd.append('image',inp.files[0]);al.textContent='';"
            "try{done((await post(inp.dataset.to,fd)).url);}catch(e){al.textContent=e.message;}inp.value='';};}"
            "%s</script></body></html>") % (html.escape(title), body, script)


def save_img(f):
    i = next(IDS); IMG[i] = (f.get("type") or "application/octet-stream", f["data"])
    return "/img/%d" % i, {"filename": f["filename"], "type": f["type"], "size": len(f["data"])}


def handle(req):
    with LK:
        hdr = {}
        if req.cookies.get("login") == T["user"]: T["given"] = True     # the browser has kept the first visit's sign-in
        if "login" not in req.cookies and T["user"] and not T["given"]:
            hdr = sign_in(T["user"]); req.cookies["login"] = T["user"]
        me, p = who(req), req.path.strip("/").split("/")
        if p[0] == "img" and len(p) == 2 and p[1].isdigit() and int(p[1]) in IMG:
            t, d = IMG[int(p[1])]; return 200, {"Content-Type": t}, d
        if p == ["login"]:
            if req.method == "POST" and req.form().get("login"):
                hdr = sign_in(req.form()["login"]); hdr["Location"] = "/"; return 302, hdr, ""
            return 200, hdr, page("Log In - Twitch", "<form method=post><input name=login placeholder=Username><button>Log In</button></form>")
        if req.host == "dashboard.twitch.tv" and len(p) == 5 and p[0] == "api" and p[3] == "upload" and p[4] in KINDS and req.method == "POST":
            if me != p[2]: return 401, {}, {"error": "Not signed in"}
            f = req.form().get("image")
            if not isinstance(f, dict): return 400, {}, {"error": "No image"}
            url, info = save_img(f); info["url"] = url; channel(me)[p[4]] = info
            return 200, {}, {"url": url}
        if req.host == "dashboard.twitch.tv" and len(p) == 4 and p[0] == "u" and p[2:] == ["settings", "channel"]:
            if me != p[1]: return 200, hdr, page("Twitch", "<h1>Log in to continue</h1><a href='https://www.twitch.tv/login'>Log In</a>")
            c, secs = channel(me), ""
            for k, head in KINDS.items():
                secs += ("<section><h3>%s</h3><img %s width=120><button type=button>%s</button>"
                         "<input type=file accept=image/* hidden data-to='/api/u/%s/upload/%s'><p role=alert></p></section>") % (
                    head, "src='%s'" % c[k]["url"] if k in c else "", "Update Profile Picture" if k == "profile-picture" else "Update", me, k)
            return 200, hdr, page("Channel - Twitch Dashboard", "<h2>Channel</h2>" + secs,
                                  "document.querySelectorAll('section').forEach(function(s){var i=s.querySelector('input');"
                                  "s.querySelector('button').onclick=function(){i.click();};pick(i,s.querySelector('[role=alert]'),function(u){s.querySelector('img').src=u;});});")
        if req.host == "www.twitch.tv" and len(p) in (3, 4) and p[0] == "api" and p[2] == "panels" and p[3:] in ([], ["image"]) and req.method == "POST":
            if me != p[1]: return 401, {}, {"error": "Not signed in"}
            if p[3:]:
                f = req.form().get("image")
                if not isinstance(f, dict): return 400, {}, {"error": "No image"}
                url, info = save_img(f); info["url"] = url; PIMG[url] = info
                return 200, {}, {"url": url}
            j = json.loads(req.body or b"{}")
            img = PIMG.get(j.get("image") or "")
            if not img and not j.get("title"): return 400, {}, {"error": "A panel needs a title or an image"}
            channel(me)["panels"].append({"title": j.get("title", ""), "link": j.get("link", ""), "description": j.get("description", ""), "image": img})
            return 200, {}, {"ok": True}
        if req.host == "www.twitch.tv" and len(p) == 2 and p[1] == "about":
            rows = "".join("<div class=panel><h4>%s</h4>%s<a href='%s'>%s</a></div>" % (html.escape(x["title"]), "<img src='%s'>" % x["image"]["url"] if x["image"] else "", html.escape(x["link"], True), html.escape(x["link"]))
                           for x in channel(p[0])["panels"])
            own = me == p[0]
            return 200, hdr, page("%s - Twitch" % p[0], "<h1>%s</h1><div id=panels>%s</div>%s" % (html.escape(p[0]), rows,
                                  "<button type=button id=edit>Edit Panels</button><button type=button id=add hidden>Add a Text or Image Panel</button>" if own else ""),
                                  "" if not own else
                                  "var A='/api/%s/panels',add=document.getElementById('add');"
                                  "document.getElementById('edit').onclick=function(){add.hidden=!add.hidden;};"
                                  "add.onclick=function(){var f=document.createElement('form');f.innerHTML=\"<input name=title placeholder='Panel Title'><img width=160><button type=button>Add Image</button>"
                                  "<input type=file accept=image/* hidden><input name=link placeholder='Image Links To'><textarea name=description></textarea><p role=alert></p><button type=button>Submit</button>\";"
                                  "add.before(f);var b=f.querySelectorAll('button'),i=f.querySelector('input[type=file]'),al=f.querySelector('[role=alert]'),im=f.querySelector('img');i.dataset.to=A+'/image';"
                                  "b[0].onclick=function(){i.click();};pick(i,al,function(u){im.src=u;});"
                                  "b[1].onclick=async function(){al.textContent='';try{await post(A,JSON.stringify({title:f.title.value,link:f.link.value,description:f.description.value,image:im.getAttribute('src')}));"
                                  "var d=document.createElement('div');d.className='panel';d.textContent=f.title.value;document.getElementById('panels').append(d);f.remove();}catch(e){al.textContent=e.message;}};};" % p[0])
        if p == [""]:
            return 200, hdr, page("Twitch", "<h1>Twitch</h1>" + ("<p>Signed in as %s</p>" % html.escape(me) if me else "<a href='/login'>Log In</a>"))
        return 404, hdr, page("Twitch", "<h1>Sorry. Unless you've got a time machine, that content is unavailable.</h1>")


def state():
    with LK:
        return {"signed_in": sorted(SIGNED), "channels": CH}
