# Starts the web stand-in for one run and sets that run's environment. Source it:
#   . stubs/env.sh HOME_DIR [SETTINGS.json]
# HOME_DIR becomes HOME (created); SETTINGS defaults to HOME_DIR/web.json, written with only the
# port ($STUB_WEB_PORT or 8899) and ca_dir when missing. The CA is trusted with cert-sync --user
# under that HOME, the browser stand-in is registered in Mono's registry there, and http_proxy,
# STUB_WEB_PORT, MONO_IOMAP and LD_LIBRARY_PATH are exported. stub_web_stop ends the stand-in.
STUB_DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
export HOME="$1"; mkdir -p "$HOME"
STUB_WEB_SETTINGS="${2:-$HOME/web.json}"
if [ ! -f "$STUB_WEB_SETTINGS" ]; then
  printf '{"port": %s, "ca_dir": "%s/web-ca"}\n' "${STUB_WEB_PORT:-8899}" "$HOME" > "$STUB_WEB_SETTINGS"
fi
STUB_WEB_PORT="$(python3 -c 'import json,sys; print(json.load(open(sys.argv[1])).get("port", 8899))' "$STUB_WEB_SETTINGS")"
STUB_WEB_CA="$(python3 -c 'import json,os,sys; print(json.load(open(sys.argv[1])).get("ca_dir") or os.path.join(os.path.dirname(os.path.abspath(sys.argv[1])), "ca"))' "$STUB_WEB_SETTINGS")"
python3 "$STUB_DIR/web/server.py" "$STUB_WEB_SETTINGS" >"$HOME/web.log" 2>&1 &
STUB_WEB_PID=$!
for _ in $(seq 100); do
  (exec 3<>"/dev/tcp/127.0.0.1/$STUB_WEB_PORT") 2>/dev/null && break; sleep 0.2
done
cert-sync --quiet --user "$STUB_WEB_CA/ca.pem" >/dev/null
reg="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/app paths/chrome.exe"
mkdir -p "$reg"
printf '<values>\n<value name=""\ntype="string">%s</value>\n</values>\n' "$STUB_DIR/browser/chrome" > "$reg/values.xml"
export STUB_WEB_PORT http_proxy="http://127.0.0.1:$STUB_WEB_PORT" no_proxy="127.0.0.1,localhost"
export MONO_IOMAP=all LD_LIBRARY_PATH="$STUB_DIR/win${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
stub_web_stop() { kill "$STUB_WEB_PID" 2>/dev/null; wait "$STUB_WEB_PID" 2>/dev/null; }
