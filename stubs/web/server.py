#!/usr/bin/env python3
"""Stands in for the outside web sites the program and its browser reach (see sites/).

One HTTP proxy on 127.0.0.1:<settings.port>. A CONNECT to a host that a site module names is
answered with TLS under a certificate for that host from this stand-in's own CA (PEM written to
<settings.ca_dir>/ca.pem at start); plain absolute-URI http requests to those hosts are served
too; any other host is refused. GET /__state on a site's host answers that site's state() as JSON.

    python3 stubs/web/server.py SETTINGS.json
"""
import importlib.util, json, os, ssl, subprocess, sys, tempfile, threading, time, traceback
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qsl, unquote

HERE = os.path.dirname(os.path.abspath(__file__))
SITES = {}          # host -> module
CTX = {}            # host -> ssl.SSLContext
LK = threading.Lock()
S = {}              # settings


def openssl(*a):
    subprocess.run(("openssl",) + a, check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)


def make_ca(d):
    os.makedirs(d, exist_ok=True)
    ca, key = os.path.join(d, "ca.pem"), os.path.join(d, "ca.key")
    if not (os.path.exists(ca) and os.path.exists(key)):   # kept across starts, so a trusted CA stays trusted
        openssl("req", "-x509", "-new", "-nodes", "-newkey", "rsa:2048", "-keyout", key, "-out", ca, "-days", "3650",
                "-subj", "/CN=OBTARIO web stand-in CA", "-addext", "basicConstraints=critical,CA:TRUE",
                "-addext", "keyUsage=critical,keyCertSign,cRLSign")
    leaf = os.path.join(d, "leaf.key")
    if not os.path.exists(leaf): openssl("genrsa", "-out", leaf, "2048")


def context(host):
    with LK:
        if host in CTX: return CTX[host]
        d = S["ca_dir"]; crt = os.path.join(d, "host-" + host + ".pem")
        if not os.path.exists(crt):
            with tempfile.TemporaryDirectory() as t:
                csr, ext = os.path.join(t, "csr"), os.path.join(t, "ext")
                with open(ext, "w") as f:
                    f.write("subjectAltName=DNS:%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n" % host)
                openssl("req", "-new", "-key", os.path.join(d, "leaf.key"), "-subj", "/CN=" + host, "-out", csr)
                openssl("x509", "-req", "-in", csr, "-CA", os.path.join(d, "ca.pem"), "-CAkey", os.path.join(d, "ca.key"),
                        "-set_serial", str(int.from_bytes(os.urandom(8), "big")), "-days", "800", "-sha256",
                        "-extfile", ext, "-out", crt + ".tmp")
                os.replace(crt + ".tmp", crt)
        c = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        c.load_cert_chain(crt, os.path.join(d, "leaf.key"))
        CTX[host] = c
        return c


class Req:
    def __init__(self, method, host, target, headers, body):
        u = urlsplit(target)
        self.method, self.host, self.path, self.headers, self.body = method, host, unquote(u.path) or "/", headers, body
        self.query = dict(parse_qsl(u.query, keep_blank_values=True))
        self.cookies = {}
        for part in (headers.get("Cookie") or "").split(";"):
            if "=" in part:
                k, v = part.strip().split("=", 1); self.cookies[k] = unquote(v)

    def form(self):
        ct = self.headers.get("Content-Type") or ""
        if ct.startswith("multipart/form-data"):
            b = ct.split("boundary=", 1)[1].split(";")[0].strip('"').encode()
            out = {}
            for part in self.body.split(b"--" + b)[1:]:
                if part.startswith(b"--"): break
                head, _, data = part[2:].partition(b"\r\n\r\n")
                data = data[:-2] if data.endswith(b"\r\n") else data
                h = {}
                for line in head.decode("utf-8", "replace").split("\r\n"):
                    if ":" in line: k, v = line.split(":", 1); h[k.strip().lower()] = v.strip()
                disp = dict((p.split("=", 1)[0].strip(), p.split("=", 1)[1].strip().strip('"'))
                            for p in h.get("content-disposition", "").split(";") if "=" in p)
                name = disp.get("name", "")
                if "filename" in disp: out[name] = {"filename": disp["filename"], "type": h.get("content-type", ""), "data": data}
                else: out[name] = data.decode("utf-8", "replace")
            return out
        return dict(parse_qsl(self.body.decode("utf-8", "replace"), keep_blank_values=True))


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tls_host = None

    def log_message(self, fmt, *a):
        if S.get("log"): sys.stderr.write("web: %s %s\n" % (self.tls_host or "-", fmt % a))

    def do_CONNECT(self):
        host, _, port = self.path.rpartition(":")
        host = host.strip("[]").lower()
        if host not in SITES:
            self.send_error(403, "host not served"); self.close_connection = True; return
        self.send_response(200, "Connection Established"); self.end_headers(); self.wfile.flush()
        self.close_connection = True
        try:
            tls = context(host).wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            self.log_message("tls %s: %s", host, e); return
        try: type("TLS", (Handler,), {"tls_host": host})(tls, self.client_address, self.server)
        except (ssl.SSLError, OSError): pass
        finally:
            try: tls.close()
            except OSError: pass

    def serve(self):
        started = time.time()
        if self.tls_host: host, target = self.tls_host, self.path
        elif self.path.startswith("http://"):
            u = urlsplit(self.path); host = (u.hostname or "").lower()
            target = (u.path or "/") + ("?" + u.query if u.query else "")
        else: host, target = (self.headers.get("Host") or "").split(":")[0].lower(), self.path
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            body = b""
            while True:
                n = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if n == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""): pass
                    break
                body += self.rfile.read(n); self.rfile.readline()
        else: body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        site = SITES.get(host)
        if site is None: status, hdr, out = 403, {}, "host not served"
        else:
            req = Req(self.command, host, target, self.headers, body); req.started = started
            try:
                if req.path == "/__state" and req.method == "GET": status, hdr, out = 200, {}, site.state()
                else: status, hdr, out = site.handle(req)
            except Exception:
                traceback.print_exc(); status, hdr, out = 500, {}, "stand-in error"
        hdr = dict(hdr or {})
        if isinstance(out, (dict, list)): out = json.dumps(out).encode(); hdr.setdefault("Content-Type", "application/json")
        elif isinstance(out, str): out = out.encode("utf-8"); hdr.setdefault("Content-Type", "text/html; charset=utf-8")
        self.send_response(status)
        for k, v in hdr.items():
            for one in (v if isinstance(v, list) else [v]): self.send_header(k, one)
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        if self.command != "HEAD": self.wfile.write(out)
        self.wfile.flush()

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = do_OPTIONS = do_HEAD = serve


def main():
    with open(sys.argv[1], encoding="utf-8") as f: S.update(json.load(f))
    S.setdefault("ca_dir", os.path.join(os.path.dirname(os.path.abspath(sys.argv[1])), "ca"))
    make_ca(S["ca_dir"])
    d = os.path.join(HERE, "sites")
    for n in sorted(os.listdir(d)):
        if not n.endswith(".py"): continue
        spec = importlib.util.spec_from_file_location("site_" + n[:-3], os.path.join(d, n))
        m = importlib.util.module_from_spec(spec); spec.loader.exec_module(m)
        if hasattr(m, "setup"): m.setup(S)
        for h in m.HOSTS: SITES[h.lower()] = m
    ThreadingHTTPServer.daemon_threads, ThreadingHTTPServer.request_queue_size = True, 64
    srv = ThreadingHTTPServer(("127.0.0.1", int(S.get("port", 8899))), Handler)
    print("web stand-in on 127.0.0.1:%d, hosts: %s" % (srv.server_address[1], " ".join(sorted(SITES))), flush=True)
    try: srv.serve_forever()
    except KeyboardInterrupt: pass


if __name__ == "__main__":
    main()
