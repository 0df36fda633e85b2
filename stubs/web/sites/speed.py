"""Stands in for the upload speed test (speed.cloudflare.com POST /__up): reads the whole body and
answers 200. settings["speed"]["mbps"], when set, paces the reading to that rate, as a line of
that upload speed would."""
import time

HOSTS = ["speed.cloudflare.com"]
CFG, UPS = {}, []


def setup(settings):
    CFG.update(settings.get("speed", {}))


def handle(req):
    if req.method == "POST" and req.path == "/__up":
        mbps = float(CFG.get("mbps") or 0)
        if mbps > 0:   # the body is already read; the answer waits as long as that many bytes take at this rate
            time.sleep(max(0.0, len(req.body) * 8 / (mbps * 1e6) - (time.time() - req.started)))
        UPS.append(len(req.body))
        return 200, {}, ""
    return 404, {}, "not found"


def state():
    return {"uploads": UPS}
