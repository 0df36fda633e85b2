"""Stands in for the program's update site: /version.json names the published version and its
download link, both from settings["updates"] ({"version": "1.2.3", "url": "https://..."}).
Without a version set the site answers 404, as before anything is published."""
HOSTS = ["updates.example"]
U, SEEN = {}, []


def setup(settings):
    U.update(settings.get("updates", {}))


def handle(req):
    SEEN.append(req.method + " " + req.path)
    if req.path == "/version.json" and U.get("version"):
        return 200, {"Cache-Control": "no-store"}, {"version": U["version"], "url": U.get("url", "")}
    return 404, {}, "not found"


def state():
    return {"requests": SEEN}
