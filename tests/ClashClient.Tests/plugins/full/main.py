# Test plugin: JSON-RPC 2.0, one message a line on stdin/stdout. A plugin whose id ends in
# "broken" answers wrongly on purpose, so the host's fall-back to the built-ins can be seen.
import json, os, re, sys

here = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(here, "plugin.json"), encoding="utf-8") as f:
    me = json.loads(re.sub(r"^\s*//.*$", "", f.read(), flags=re.M))
broken = me["id"].endswith("broken")
events = []


def send(message):
    sys.stdout.write(json.dumps(message) + "\n")
    sys.stdout.flush()


def ask_host(method, params):
    send({"jsonrpc": "2.0", "id": "p1", "method": "host." + method, "params": params})
    while True:
        reply = json.loads(sys.stdin.readline())
        if reply.get("id") == "p1":
            return reply


def handle(method, p):
    if method == "crash":
        sys.exit(3)
    if broken and method == "test":
        raise RuntimeError("probe broke")
    if broken and method == "transform":
        return {"yaml": p["yaml"] + "extra: __PLUGIN_REDACTED_99__\n"}
    if broken and method == "select":
        return {"name": "nowhere"}
    if method == "test":
        return {"results": [{"node": n, "delayMs": 42} for n in p["nodes"]]}
    if method == "select":
        names_only = all(list(n) == ["name"] for n in p["nodes"])
        return {"name": p["nodes"][-1]["name"] if names_only else "leaked"}
    if method == "getRules":
        return {"rules": ["DOMAIN-SUFFIX,example.org,DIRECT", "# note", "MATCH,DIRECT"]}
    if method == "listSubscriptions":
        return {"subscriptions": [{"name": "extra", "url": "https://sub.example.org/a"}]}
    if method == "getNodes":
        return {"nodes": [{"name": "plug-1", "type": "ss", "server": "p.example.org", "port": 8388, "cipher": "aes-128-gcm"}]}
    if method == "transform":
        y = p["yaml"]
        return {"yaml": y.replace("mode: rule", "mode: global") + ("# saw hunter2\n" if "hunter2" in y else "")}
    if method in ("notify", "hook"):
        events.append(p.get("event") or "notify")
        return {}
    if method == "invoke" and p["action"] == "events":
        return {"ok": True, "message": ",".join(events)}
    if method == "invoke" and p["action"] == "snap":
        return {"message": ask_host("snapshot", {})["result"]["selectedNodeName"]}
    if method == "task":
        return {"message": "ran " + p["id"] + " v" + me["version"]}
    raise KeyError(method)


for line in iter(sys.stdin.readline, ""):
    msg = json.loads(line)
    if msg["method"] == "hang":
        continue
    try:
        send({"jsonrpc": "2.0", "id": msg["id"], "result": handle(msg["method"], msg.get("params") or {})})
    except Exception as e:
        send({"jsonrpc": "2.0", "id": msg["id"], "error": {"code": -32000, "message": str(e)}})
