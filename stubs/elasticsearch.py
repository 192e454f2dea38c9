#!/usr/bin/env python3
"""Stand-in for Elasticsearch 7 (not available here): the REST subset that NEST 7.17 sends for this program.

GET/HEAD /, index a document (with or without id), _bulk, _search (size; match_all, range, terms, exists, bool
must/filter/must_not; terms aggregations with sub-aggregations, sum aggregations), _count, _delete_by_query, _refresh,
DELETE of an index. Documents live in memory and are found as soon as they are written. Dates compare as dates.
Listens on 127.0.0.1:$ES_PORT (default 9200)."""
import json, os, re, uuid
from datetime import datetime, timezone
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from threading import Lock
from urllib.parse import urlsplit, parse_qs

indices = {}  # index name -> {id: source}
lock = Lock()
DATE = re.compile(r"^\d{4}-\d{2}-\d{2}([T ]\d{2}:\d{2}(:\d{2}(\.\d+)?)?)?(Z|[+-]\d{2}:?\d{2})?$")


def as_value(v):
    """Dates as naive UTC datetimes, so that any ISO form NEST writes compares as a date."""
    if isinstance(v, str) and DATE.match(v):
        s = re.sub(r"\.(\d{6})\d+", r".\1", v.replace("Z", "+00:00"))
        d = datetime.fromisoformat(s)
        return d.astimezone(timezone.utc).replace(tzinfo=None) if d.tzinfo else d
    return v


def matches(doc, q):
    if not q or "match_all" in q:
        return True
    if "bool" in q:
        b = q["bool"]
        listed = lambda k: b.get(k) if isinstance(b.get(k), list) else ([b[k]] if k in b else [])
        return (all(matches(doc, c) for c in listed("must") + listed("filter"))
                and not any(matches(doc, c) for c in listed("must_not"))
                and (not listed("should") or any(matches(doc, c) for c in listed("should"))))
    if "range" in q:
        field, cond = next(iter(q["range"].items()))
        if doc.get(field) is None:
            return False
        v = as_value(doc[field])
        ops = {"gt": lambda a, b: a > b, "gte": lambda a, b: a >= b, "lt": lambda a, b: a < b, "lte": lambda a, b: a <= b}
        return all(ops[op](v, as_value(x)) for op, x in cond.items() if op in ops)
    if "terms" in q:
        field, values = next((k, v) for k, v in q["terms"].items() if k != "boost")
        return doc.get(field) in values
    if "term" in q:
        field, value = next(iter(q["term"].items()))
        return doc.get(field) == (value.get("value") if isinstance(value, dict) else value)
    if "exists" in q:
        return doc.get(q["exists"]["field"]) is not None
    raise ValueError("unsupported query: %s" % json.dumps(q))


def aggregate(hits, aggs, typed_keys):
    """terms aggregations, with sub-aggregations in each bucket; sum aggregations."""
    result = {}
    for name, agg in (aggs or {}).items():
        if "sum" in agg:
            result[("sum#" + name) if typed_keys else name] = {"value": float(sum(d.get(agg["sum"]["field"]) or 0 for d in hits))}
            continue
        terms = agg["terms"]
        groups = {}
        for doc in hits:
            if doc.get(terms["field"]) is not None:
                groups.setdefault(doc[terms["field"]], []).append(doc)
        ordered = sorted(groups.items(), key=lambda kv: (-len(kv[1]), str(kv[0])))
        buckets = [dict(key=k, doc_count=len(docs), **aggregate(docs, agg.get("aggs") or agg.get("aggregations"), typed_keys))
                   for k, docs in ordered[:terms.get("size", 10)]]
        kind = "sterms" if all(isinstance(k, str) for k in groups) else "lterms"
        result[(kind + "#" + name) if typed_keys else name] = {
            "doc_count_error_upper_bound": 0, "sum_other_doc_count": sum(len(d) for _, d in ordered[terms.get("size", 10):]),
            "buckets": buckets}
    return result


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def reply(self, status, body=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("X-elastic-product", "Elasticsearch")
        self.send_header("Content-Type", "application/json; charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n).decode() if n else ""

    def missing(self, index):
        return self.reply(404, {"error": {"type": "index_not_found_exception", "reason": "no such index [%s]" % index,
                                          "index": index}, "status": 404})

    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def do_DELETE(self):
        self.route("DELETE")

    def route(self, method):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        parts = [p for p in url.path.split("/") if p]
        text = self.body()
        with lock:
            try:
                self.handle_request(method, parts, query, text)
            except (ValueError, KeyError, StopIteration) as e:
                self.reply(400, {"error": {"type": "parsing_exception", "reason": str(e)}, "status": 400})

    def handle_request(self, method, parts, query, text):
        if not parts:
            return self.reply(200, {"name": "stand-in", "cluster_name": "valrelio", "version": {
                "number": "7.17.5", "build_flavor": "default", "lucene_version": "8.11.1"}, "tagline": "You Know, for Search"})
        if parts[-1] == "_bulk":
            return self.bulk(parts[0] if len(parts) > 1 else None, text)
        index = parts[0]
        if method == "DELETE" and len(parts) == 1:
            if indices.pop(index, None) is None:
                return self.missing(index)
            return self.reply(200, {"acknowledged": True})
        if len(parts) >= 2 and parts[1] in ("_doc", "_create"):
            doc_id = parts[2] if len(parts) > 2 else uuid.uuid4().hex
            created = doc_id not in indices.get(index, {})
            indices.setdefault(index, {})[doc_id] = json.loads(text)
            return self.reply(201 if created else 200, {"_index": index, "_type": "_doc", "_id": doc_id, "_version": 1,
                                                        "result": "created" if created else "updated",
                                                        "_shards": {"total": 1, "successful": 1, "failed": 0}})
        if index not in indices:
            return self.missing(index)
        body = json.loads(text) if text else {}
        docs = indices[index]
        hits = [(i, d) for i, d in docs.items() if matches(d, body.get("query"))]
        shards = {"total": 1, "successful": 1, "skipped": 0, "failed": 0}
        if parts[1] == "_refresh":
            return self.reply(200, {"_shards": shards})
        if parts[1] == "_search":
            size = int(body.get("size", query.get("size", [10])[0]))
            return self.reply(200, {"took": 1, "timed_out": False, "_shards": shards, "hits": {
                "total": {"value": len(hits), "relation": "eq"}, "max_score": 1.0,
                "hits": [{"_index": index, "_type": "_doc", "_id": i, "_score": 1.0, "_source": d} for i, d in hits[:size]]},
                "aggregations": aggregate([d for _, d in hits], body.get("aggs") or body.get("aggregations"),
                                          query.get("typed_keys", ["false"])[0] == "true")})
        if parts[1] == "_count":
            return self.reply(200, {"count": len(hits), "_shards": shards})
        if parts[1] == "_delete_by_query":
            if "query" not in body:
                return self.reply(400, {"error": {"type": "action_request_validation_exception",
                                                  "reason": "Validation Failed: 1: query is missing;"}, "status": 400})
            for i, _ in hits:
                del docs[i]
            return self.reply(200, {"took": 1, "timed_out": False, "total": len(hits), "deleted": len(hits), "batches": 1,
                                    "version_conflicts": 0, "noops": 0, "failures": []})
        raise ValueError("unsupported path /" + "/".join(parts))

    def bulk(self, default_index, text):
        lines = [l for l in text.split("\n") if l.strip()]
        items = []
        for action_line, source in zip(lines[0::2], lines[1::2]):
            action, meta = next(iter(json.loads(action_line).items()))
            index = meta.get("_index", default_index)
            doc_id = str(meta.get("_id") or uuid.uuid4().hex)
            created = doc_id not in indices.get(index, {})
            indices.setdefault(index, {})[doc_id] = json.loads(source)
            items.append({action: {"_index": index, "_type": "_doc", "_id": doc_id, "_version": 1,
                                   "result": "created" if created else "updated", "status": 201 if created else 200}})
        self.reply(200, {"took": 1, "errors": False, "items": items})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("ES_PORT", "9200"))), Handler).serve_forever()
