"""Stands in for kick.com: sign-in (a session_token cookie readable by the page, GET /api/v1/user
for its Bearer token, a /login page signing one in by name), the profile settings page with its
avatar, banner and offline banner dialogs, and a channel's about page with its panel editor.
settings["kick"]["user"] names who is signed in on the first visit (null: nobody), ["max_kb"] the
largest profile picture or banner taken (none: any). Uploaded images and panels are kept in memory
and listed by state()."""
import html, json, os, re, threading

HOSTS = ["kick.com", "www.kick.com"]
CFG, TOKENS, LK = {}, {}, threading.Lock()
ST = {"avatar": None, "banner": None, "offline": None, "panels": []}


def setup(settings):
    CFG.update(settings.get("kick") or {})


def sign_in(name):
    tok = os.urandom(12).hex()
    TOKENS[tok] = name
    return {"Set-Cookie": "session_token=%s; Path=/; Secure; SameSite=Lax" % tok}


def who(req):
    m = re.match(r"Bearer (.+)", req.headers.get("Authorization") or "")
    return TOKENS.get(m.group(1) if m else req.cookies.get("session_token", ""))


def image(f):
    return {"filename": f["filename"], "type": f["type"], "size": len(f["data"])} if isinstance(f, dict) and f["data"] else None


CSS = ("body{font-family:sans-serif;background:#111;color:#eee;margin:0}header{padding:10px;background:#000}a{color:#5f5}"
       "main{padding:20px;max-width:900px}section{margin:16px 0}button{margin:4px;padding:6px 12px}img{max-width:300px;display:block}"
       "[role=dialog]{position:fixed;top:60px;left:60px;width:500px;padding:20px;background:#222;border:1px solid #555}"
       "form{border:1px solid #444;margin:8px 0;padding:8px}input{display:block;margin:4px 0}.req{color:#f55}")

COMMON = r"""
var tok=function(){var m=document.cookie.match(/(?:^|; )session_token=([^;]+)/);return m?decodeURIComponent(m[1]):'';};
var send=function(url,fd){return fetch(url,{method:'POST',body:fd,credentials:'include',headers:{Authorization:'Bearer '+tok()}}).then(function(r){return r.json().then(function(j){if(!r.ok)throw new Error(j.error||r.status);return j;});});};
var readImg=function(file,cb){var r=new FileReader();r.onload=function(){var i=new Image();i.onload=function(){cb(i);};i.src=r.result;};r.readAsDataURL(file);};
document.addEventListener('keydown',function(e){if(e.key==='Escape')[].forEach.call(document.querySelectorAll('[role=dialog]'),function(d){d.remove();});});
"""

PROFILE = r"""
function openDlg(kind,title){
  var d=document.createElement('div');d.setAttribute('role','dialog');
  d.innerHTML='<h2></h2><p>Choose an image to upload</p><input type="file" accept="image/*">';
  d.querySelector('h2').textContent=title;document.body.appendChild(d);
  d.querySelector('input').addEventListener('change',function(){var file=this.files[0];if(!file)return;readImg(file,function(img){
    d.innerHTML='<h2>Crop image</h2><div class="pv"></div><button type="button">Apply</button>';d.querySelector('.pv').appendChild(img);
    d.querySelector('button').onclick=function(){
      var end=kind==='avatar'?'Confirm':'Save';
      d.innerHTML='<h2>Preview</h2><div class="pv"></div><p class="req"></p><button type="button"></button>';d.querySelector('.pv').appendChild(img);
      var b=d.querySelector('button');b.textContent=end;
      b.onclick=function(){b.disabled=true;var fd=new FormData();fd.append('image',file,file.name);
        send('/api/v1/profile/'+kind,fd).then(function(){document.getElementById(kind).src=img.src;d.remove();},function(e){d.querySelector('.req').textContent='Upload failed: '+e.message;b.disabled=false;});};
    };});});
}
document.getElementById('edit-avatar').onclick=function(){openDlg('avatar','Edit Avatar');};
document.getElementById('edit-banner').onclick=function(){openDlg('banner','Channel Banner');};
document.getElementById('edit-offline').onclick=function(){openDlg('offline','Offline Stream Banner');};
"""

ABOUT = r"""
var box=document.getElementById('panels'),bar=document.getElementById('bar');
var button=function(t,f){var b=document.createElement('button');b.type='button';b.textContent=t;b.onclick=f;return b;};
function view(list){box.innerHTML='';bar.innerHTML='';
  list.forEach(function(p){var c=document.createElement('div');c.className='panel';c.innerHTML='<h3></h3><a><img></a>';c.querySelector('h3').textContent=p.title;c.querySelector('a').href=p.link||'#';c.querySelector('img').src=p.src;box.appendChild(c);});
  if(OWNER)bar.appendChild(button('Edit Panel',edit));}
function form(p){var f=document.createElement('form');f.onsubmit=function(e){e.preventDefault();};
  f.innerHTML='<input name="title" placeholder="Panel Title"><input name="image_link" placeholder="Image links to..."><input type="file" accept="image/*"><div class="pv"></div><p class="req"></p>';
  var file=null,req=f.querySelector('.req');
  var T=f.querySelector('[name=title]'),L=f.querySelector('[name=image_link]');
  if(p){T.value=p.title;L.value=p.link;var i=new Image();i.src=p.src;f.querySelector('.pv').appendChild(i);}
  f.querySelector('input[type=file]').addEventListener('change',function(){file=this.files[0];req.textContent='';if(file)readImg(file,function(img){var pv=f.querySelector('.pv');pv.innerHTML='';pv.appendChild(img);});});
  var save=function(){if(!file&&!p){req.textContent='An image is required';return;}
    var fd=new FormData();fd.append('title',T.value);fd.append('image_link',L.value);if(file)fd.append('image',file,file.name);
    b.disabled=true;send('/api/v1/channels/'+SLUG+'/panels'+(p?'/'+p.id:''),fd).then(function(j){p=j;file=null;b.textContent='Update';b.disabled=false;},function(e){req.textContent='Error: '+e.message;b.disabled=false;});};
  var b=button(p?'Update':'Create',save);f.appendChild(b);return f;}
function edit(){box.innerHTML='';bar.innerHTML='';
  fetch('/api/v1/channels/'+SLUG+'/panels').then(function(r){return r.json();}).then(function(list){list.forEach(function(p){box.appendChild(form(p));});
    bar.appendChild(button('Add',function(){box.appendChild(form(null));}));
    bar.appendChild(button('Exit',function(){fetch('/api/v1/channels/'+SLUG+'/panels').then(function(r){return r.json();}).then(view);}));});}
view(PANELS);
"""


def page(title, user, body, script, extra="", hdr=None):
    top = ('<span id="who">%s</span>' % html.escape(user)) if user else '<a href="/login">Log In</a>'
    doc = ('<!doctype html><html><head><meta charset="utf-8"><title>%s</title><style>%s</style></head><body>'
           '<header><a href="/">Kick</a> %s</header><main>%s</main><script>%s%s%s</script></body></html>'
           % (html.escape(title), CSS, top, body, extra, COMMON, script))
    return 200, dict(hdr or {}, **{"Cache-Control": "no-store"}), doc


def panels(slug):
    return [dict(p, src="/__img/panel/%d" % p["id"]) for p in ST["panels"] if p["channel"] == slug]


def handle(req):
    user, hdr = who(req), {}
    if user is None and CFG.get("user") and "session_token" not in req.cookies and req.method == "GET" and not req.path.startswith("/api/"):
        user = CFG["user"]; hdr = sign_in(user)    # the browser's first visit finds this user signed in
    p = req.path.rstrip("/") or "/"
    if p == "/":
        return page("Kick", user, "<h1>Kick</h1><p>%s</p>" % ("Welcome back" if user else "Log in to manage your channel"), "", hdr=hdr)
    if p == "/login":
        if req.method == "POST":
            name = req.form().get("name", "").strip()
            if name: return 302, dict(sign_in(name), Location="/"), ""
        return page("Log In", user, '<h1>Log In</h1><form method="post"><input name="name" placeholder="Username"><button>Log In</button></form>', "", hdr=hdr)
    if p == "/api/v1/user":
        if not user: return 401, {}, {"message": "Unauthenticated."}
        return 200, {}, {"username": user, "streamer_channel": {"slug": user.lower()}}
    m = re.match(r"/api/v1/profile/(avatar|banner|offline)$", p)
    if m and req.method == "POST":
        if not user: return 401, {}, {"error": "Unauthenticated."}
        img = image(req.form().get("image"))
        if not img: return 422, {}, {"error": "The image field is required."}
        if CFG.get("max_kb") and img["size"] > CFG["max_kb"] * 1024:
            return 422, {}, {"error": "The image may not be greater than %d kilobytes." % CFG["max_kb"]}
        with LK: ST[m.group(1)] = dict(img, user=user)
        return 200, {}, {"ok": True}
    m = re.match(r"/api/v1/channels/([^/]+)/panels(?:/(\d+))?$", p)
    if m:
        slug = m.group(1)
        if req.method == "GET": return 200, {}, panels(slug)
        if not user or user.lower() != slug: return 403, {}, {"error": "Forbidden."}
        f = req.form(); img = image(f.get("image"))
        with LK:
            if m.group(2):
                old = next((x for x in ST["panels"] if x["id"] == int(m.group(2)) and x["channel"] == slug), None)
                if old is None: return 404, {}, {"error": "Not found."}
            else:
                if not img: return 422, {}, {"error": "The image field is required."}
                old = {"id": len(ST["panels"]) + 1, "channel": slug}; ST["panels"].append(old)
            old.update(title=f.get("title", ""), link=f.get("image_link", ""))
            if img: old["image"] = img; IMGS[old["id"]] = f["image"]
        return 200, {}, dict(old, src="/__img/panel/%d" % old["id"])
    m = re.match(r"/__img/panel/(\d+)$", p)
    if m and int(m.group(1)) in IMGS:
        f = IMGS[int(m.group(1))]; return 200, {"Content-Type": f["type"] or "image/png"}, f["data"]
    if p == "/settings/profile":
        if not user: return 302, dict(hdr, Location="/login"), ""
        sec = lambda k, h: ('<section><h3>%s</h3><img id="%s" alt=""><button type="button" id="edit-%s">Update Banner image</button></section>' % (h, k, k))
        body = ('<h1>Profile</h1><section><h3>Profile Picture</h3><img id="avatar" alt=""><button type="button" id="edit-avatar">Edit Avatar</button></section>'
                + sec("banner", "Channel Banner") + sec("offline", "Offline Stream Banner"))
        return page("Profile Settings", user, body, PROFILE, hdr=hdr)
    m = re.match(r"/([^/]+)/about$", p)
    if m:
        slug = m.group(1).lower()
        extra = "var SLUG=%s,OWNER=%s,PANELS=%s;" % (json.dumps(slug), "true" if user and user.lower() == slug else "false", json.dumps(panels(slug)))
        return page(slug + " - About", user, '<h1>About %s</h1><div id="bar"></div><div id="panels"></div>' % html.escape(slug), ABOUT, extra, hdr=hdr)
    return 404, hdr, "<h1>Oops, something went wrong</h1>"


IMGS = {}


def state():
    return ST
