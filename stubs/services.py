#!/usr/bin/env python3
"""Stand-in for the outside HTTP services (not available here), on 127.0.0.1:$STUB_PORT (default 5300):

/datacenter/...  ZenleDor data center: attribute/sync, attribute/values, price/stock, products
/easybom/associate  EasyBom associate search
/erp/nostock, /erp/merchant/census/customerCensus/getbomstatistic|getbomitemstatistic  LarkErp ERP
/bing/...  Bing URL submission (400 when the data file's bing.apiKey is another key)
/dingtalk/...  DingTalk robot webhook
/google/token  Google OAuth token (a token for any service-account assertion; no real sign-in)
/google/batch  Google Indexing batch (multipart/mixed in and out, one answer per URL notification)

Every answer is computed from the JSON data file $STUB_DATA, read on each request; every call received is recorded
as a JSON file in the folder $STUB_CALLS. See README.md for the data file's form."""
import hashlib, json, os, re
from datetime import datetime, timezone
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from threading import Lock
from urllib.parse import urlsplit, parse_qs

DATA = os.environ.get("STUB_DATA", "/tmp/valrelio-stubs/data.json")
CALLS = os.environ.get("STUB_CALLS", "/tmp/valrelio-stubs/calls")
lock = Lock()
tokens = set()


def data():
    try:
        with open(DATA, encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return {}


def parse_date(text):
    for fmt in ("%Y-%m-%d %H:%M:%S", "%Y-%m-%dT%H:%M:%S", "%Y-%m-%d", "%m/%d/%Y %H:%M:%S", "%m/%d/%Y %I:%M:%S %p", "%Y/%m/%d %H:%M:%S"):
        try:
            return datetime.strptime(text.strip(), fmt)
        except ValueError:
            pass
    raise ValueError("unreadable date: " + text)


def in_range(records, start, end):
    return [r for r in records if parse_date(start) <= parse_date(r["Date"]) < parse_date(end)]


def record(service, method, path, query, body):
    with lock:
        os.makedirs(CALLS, exist_ok=True)
        n = len(os.listdir(CALLS)) + 1
        with open(os.path.join(CALLS, "%05d-%s.json" % (n, service)), "w", encoding="utf-8") as f:
            json.dump({"method": method, "path": path, "query": query, "body": body}, f, ensure_ascii=False)


def batch(content_type, body, authorization):
    """Answers each urlNotifications:publish part of a multipart/mixed batch."""
    if authorization.removeprefix("Bearer ") not in tokens:
        return 401, "application/json", json.dumps({"error": {"code": 401, "message": "invalid token"}})
    boundary = re.search(r'boundary="?([^";]+)"?', content_type).group(1)
    answers = []
    for part in body.split("--" + boundary)[1:-1]:
        inner = part.split("\r\n\r\n", 2)
        notification = json.loads(inner[2].strip()) if len(inner) > 2 and inner[2].strip() else {}
        now = datetime.now(timezone.utc).isoformat()
        answer = json.dumps({"urlNotificationMetadata": {"url": notification.get("url"), "latestUpdate": {
            "url": notification.get("url"), "type": notification.get("type"), "notifyTime": now}}})
        answers.append("Content-Type: application/http\r\n\r\nHTTP/1.1 200 OK\r\nContent-Type: application/json; charset=UTF-8\r\n"
                       "Content-Length: %d\r\n\r\n%s\r\n" % (len(answer.encode()), answer))
    out = "".join("--batch_stub\r\n" + a for a in answers) + "--batch_stub--\r\n"
    return 200, "multipart/mixed; boundary=batch_stub", out


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def route(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        n = int(self.headers.get("Content-Length") or 0)
        text = self.rfile.read(n).decode("utf-8") if n else ""
        is_json = "json" in (self.headers.get("Content-Type") or "") and text
        service = url.path.strip("/").split("/")[0]
        record(service, self.command, url.path, query, json.loads(text) if is_json else text)
        try:
            status, content_type, answer = self.answer(url.path, query, json.loads(text) if is_json else text)
        except (KeyError, ValueError, AttributeError) as e:
            status, content_type, answer = 400, "application/json", json.dumps({"error": str(e)})
        out = (answer if isinstance(answer, str) else json.dumps(answer)).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(out)))
        self.end_headers()
        self.wfile.write(out)

    def answer(self, path, query, body):
        d = data()
        dc, erp = d.get("datacenter", {}), d.get("erp", {})
        ok = lambda v: (200, "application/json", v)
        if path == "/datacenter/attribute/sync":
            return ok({"Attributes": [{"AttrName": a["AttrName"]} for a in dc.get("attributes", [])
                                      if a["CategoryID"] == body["CategoryID"]]})
        if path == "/datacenter/attribute/values":
            return ok({"AttributesValues": [{"AttrValue": v} for a in dc.get("attributes", [])
                                            if a["CategoryID"] == body["CategoryID"] and a["AttrName"] == body["AttrName"]
                                            for v in a.get("Values", [])]})
        if path == "/datacenter/price/stock":
            items = sorted((p for p in dc.get("stockPrices", []) if p["PID"] > body["LastID"]), key=lambda p: p["PID"])
            items = items[:body["Limit"]]
            return ok({"LastID": items[-1]["PID"] if items else None, "StockPriceArray": items})
        if path == "/datacenter/products":
            wanted = {r.get("PID") for r in body["ProductRequsts"]}
            return ok([p for p in dc.get("products", []) if p["PID"] in wanted])
        if path == "/easybom/associate":
            found = [p for p in d.get("easybom", {}).get("products", []) if p["PartNo"].startswith(body["PrePartNo"] or "")]
            return ok({"Products": found[:body["Limit"]]})
        if path == "/erp/nostock":
            return ok({"Data": {"Records": in_range(erp.get("noStock", []), query["startDate"], query["endDate"])}})
        census = re.match(r"^/erp/merchant/census/customerCensus/(getbomstatistic|getbomitemstatistic)$", path)
        if census:
            key = "bom" if census.group(1) == "getbomstatistic" else "bomItem"
            return ok({"Data": {"Records": in_range(erp.get(key, []), query["query.startTime"], query["query.endTime"])}})
        if path.startswith("/bing/"):
            key = d.get("bing", {}).get("apiKey")
            if key and query.get("apikey") != key:
                return 400, "application/json", json.dumps({"ErrorCode": 3, "Message": "invalid api key"})
            return ok({"d": None})
        if path.startswith("/dingtalk/"):
            return ok({"errcode": 0, "errmsg": "ok"})
        if path == "/google/token":
            form = parse_qs(body)
            token = "stub." + hashlib.sha256(form["assertion"][0].encode()).hexdigest()[:32]
            tokens.add(token)
            return ok({"access_token": token, "expires_in": 3600, "token_type": "Bearer"})
        if path == "/google/batch":
            return batch(self.headers["Content-Type"], body, self.headers.get("Authorization", ""))
        return 404, "application/json", json.dumps({"error": "no route " + path})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("STUB_PORT", "5300"))), Handler).serve_forever()
