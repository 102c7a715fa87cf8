"""Stand-in for the engine sidecar (see __init__.py): entry point, torrent state and range server."""
import argparse
import base64
import collections
import hashlib
import http.server
import json
import os
import select
import socket
import sys
import threading
import time
import urllib.parse

PROBE_END_BYTES = 1024 * 1024
STRICT_GRACE_SECONDS = 1.0
RPC_METHODS = {"ping", "open_torrent", "describe_torrent", "request_probe_ends", "set_wanted", "release_wanted",
               "boost_torrent", "get_status", "get_strict_misses", "clear_strict_misses", "connect_peer",
               "get_diagnostics"}


def bdecode(data, i=0):
    """Decodes one bencoded value at i; returns (value, end). Dicts keep the raw bytes of 'info'."""
    c = data[i:i + 1]
    if c == b"i":
        end = data.index(b"e", i)
        return int(data[i + 1:end]), end + 1
    if c == b"l":
        i, out = i + 1, []
        while data[i:i + 1] != b"e":
            v, i = bdecode(data, i)
            out.append(v)
        return out, i + 1
    if c == b"d":
        i, out = i + 1, {}
        while data[i:i + 1] != b"e":
            k, i = bdecode(data, i)
            start = i
            out[k], i = bdecode(data, i)
            if k == b"info":
                out[b"__info_raw"] = data[start:i]
        return out, i + 1
    colon = data.index(b":", i)
    n = int(data[i:colon])
    return data[colon + 1:colon + 1 + n], colon + 1 + n


class Torrent:
    def __init__(self, meta, torrent_id, save_dir):
        info = meta[b"info"]
        self.info_hash = hashlib.sha1(meta[b"__info_raw"]).hexdigest()
        self.id = torrent_id or self.info_hash
        self.name = info[b"name"].decode("utf-8", "replace")
        self.piece_length = info[b"piece length"]
        hashes = info[b"pieces"]
        self.hashes = [hashes[k:k + 20] for k in range(0, len(hashes), 20)]
        self.announces = [meta[b"announce"].decode()] if b"announce" in meta else []
        for tier in meta.get(b"announce-list", []):
            self.announces += [u.decode() for u in tier if u.decode() not in self.announces]
        self.files, offset = [], 0
        # Single-file torrents name the file; multi-file ones keep their files under the name folder.
        for f in info.get(b"files", [{b"length": info.get(b"length", 0), b"path": []}]):
            path = "/".join([self.name] + [p.decode("utf-8", "replace") for p in f[b"path"]])
            self.files.append({"path": path, "size": f[b"length"], "offset": offset})
            offset += f[b"length"]
        self.total_size = offset
        self.root = os.path.join(save_dir, self.id)
        self.have = set()
        self.wanted = {}          # consumer -> ordered piece list
        self.modes = {}
        self.strict_misses = {}   # consumer -> set of pieces
        self.unavailable = set()
        self.boosted_at = 0.0
        self.downloaded_bytes = 0
        self.samples = collections.deque()  # (time, bytes) of recent downloads, for the rate
        self.peers = set()
        self.file_lock = threading.Lock()

    def piece_size(self, p):
        return min(self.piece_length, self.total_size - p * self.piece_length)

    def segments(self, start, length):
        """Yields (relative path, file offset, length) for a span of the torrent's bytes."""
        for f in self.files:
            lo, hi = max(start, f["offset"]), min(start + length, f["offset"] + f["size"])
            if lo < hi:
                yield f["path"], lo - f["offset"], hi - lo

    def read(self, base, p):
        out = bytearray()
        for path, off, n in self.segments(p * self.piece_length, self.piece_size(p)):
            with open(os.path.join(base, *path.split("/")), "rb") as fh:
                fh.seek(off)
                out += fh.read(n)
        return bytes(out)

    def write(self, p, data):
        with self.file_lock:
            pos = 0
            for path, off, n in self.segments(p * self.piece_length, len(data)):
                with open(os.path.join(self.root, *path.split("/")), "r+b") as fh:
                    fh.seek(off)
                    fh.write(data[pos:pos + n])
                pos += n

    def allocate_and_check(self):
        # Files get their full size up front, so a reader sees the real length while pieces arrive.
        for f in self.files:
            full = os.path.join(self.root, *f["path"].split("/"))
            os.makedirs(os.path.dirname(full), exist_ok=True)
            with open(full, "ab") as fh:
                if fh.tell() < f["size"]:
                    fh.truncate(f["size"])
        self.have = {p for p in range(len(self.hashes))
                     if hashlib.sha1(self.read(self.root, p)).digest() == self.hashes[p]}

    def file_pieces(self, index):
        f = self.files[index]
        first = f["offset"] // self.piece_length
        last = max(first, (f["offset"] + f["size"] - 1) // self.piece_length)
        return first, last

    def info(self):
        files = []
        for i, f in enumerate(self.files):
            first, last = self.file_pieces(i)
            files.append(dict(index=i, path=f["path"], size=f["size"], offset=f["offset"],
                              first_piece=first, last_piece=last))
        return dict(torrent_id=self.id, name=self.name, has_metadata=True, total_size=self.total_size,
                    piece_length=self.piece_length, num_pieces=len(self.hashes), files=files)


class Engine:
    def __init__(self, args):
        self.args = args
        self.swarm = os.environ.get("TVS_SWARM_DIR") or None
        rate = os.environ.get("TVS_SWARM_RATE")
        self.rate = float(rate) if rate else 0.0
        self.torrents = {}
        self.cond = threading.Condition()
        self.events = collections.deque(maxlen=200)
        self.stopping = False
        self.out_lock = threading.Lock()

    # ---- events and output ----

    def event(self, category, message):
        ts = time.strftime("%Y-%m-%dT%H:%M:%S", time.localtime())
        self.events.append(dict(ts=ts, category=category, message=message))
        if self.args.log_file:
            with open(self.args.log_file, "a", encoding="utf-8") as fh:
                fh.write(f"{ts} [{category}] {message}\n")

    def send(self, obj):
        with self.out_lock:
            sys.stdout.write(json.dumps(obj) + "\n")
            sys.stdout.flush()

    # ---- the swarm ----

    def swarm_has(self, t):
        return bool(self.swarm) and all(os.path.isfile(os.path.join(self.swarm, *f["path"].split("/"))) for f in t.files)

    def next_wanted(self):
        """The first wanted piece not yet had: boosted torrents first, then each consumer's order."""
        for t in sorted(self.torrents.values(), key=lambda t: -t.boosted_at):
            for order in list(t.wanted.values()):
                for p in order:
                    if p not in t.have and p not in t.unavailable:
                        return t, p
        return None, None

    def download_loop(self):
        while True:
            with self.cond:
                t, p = self.next_wanted()
                while not self.stopping and (t is None or not self.swarm):
                    self.cond.wait(0.5)
                    t, p = self.next_wanted()
                if self.stopping:
                    return
            started = time.monotonic()
            try:
                data = t.read(self.swarm, p)
                ok = hashlib.sha1(data).digest() == t.hashes[p]
            except OSError:
                ok = False
            if ok:
                t.write(p, data)
            if self.rate > 0:
                time.sleep(max(0.0, t.piece_size(p) / self.rate - (time.monotonic() - started)))
            with self.cond:
                if ok:
                    t.have.add(p)
                    t.downloaded_bytes += len(data)
                    t.samples.append((time.monotonic(), len(data)))
                    self.event("piece", f"{t.id}: piece {p} done")
                else:
                    t.unavailable.add(p)
                    self.event("piece", f"{t.id}: no seed has a valid piece {p}")
                self.cond.notify_all()

    # ---- RPC methods ----

    def torrent(self, params):
        t = self.torrents.get(params.get("torrent_id"))
        if t is None:
            raise LookupError(f"unknown torrent {params.get('torrent_id')}")
        return t

    def resolve_magnet(self, magnet):
        xts = urllib.parse.parse_qs(urllib.parse.urlparse(magnet).query).get("xt", [])
        hashes = {x.split(":")[-1] for x in xts if x.startswith("urn:btih:")}
        wanted = {h.lower() if len(h) == 40 else base64.b32decode(h.upper()).hex() for h in hashes}
        if self.swarm:
            for name in sorted(os.listdir(self.swarm)):
                if name.endswith(".torrent"):
                    with open(os.path.join(self.swarm, name), "rb") as fh:
                        meta = bdecode(fh.read())[0]
                    if hashlib.sha1(meta[b"__info_raw"]).hexdigest() in wanted:
                        return meta
        raise LookupError("no peer has the metadata for this magnet link")

    def open_torrent(self, params):
        source = params["source"]
        if source.startswith("magnet:"):
            meta = self.resolve_magnet(source)
        else:
            with open(source, "rb") as fh:
                meta = bdecode(fh.read())[0]
        t = Torrent(meta, params.get("torrent_id"), params["save_dir"])
        with self.cond:
            t = self.torrents.setdefault(t.id, t)
        # A torrent already open is checked again too: its files may have been deleted since.
        t.allocate_and_check()
        with self.cond:
            self.event("torrent", f"opened {t.name} as {t.id} ({len(t.have)}/{len(t.hashes)} pieces on disk)")
            return t.info()

    def describe_torrent(self, params):
        with self.cond:
            return self.torrent(params).info()

    def want(self, t, consumer, ordered, mode=None):
        seen = set()
        t.wanted[consumer] = [p for p in ordered if 0 <= p < len(t.hashes) and not (p in seen or seen.add(p))]
        t.modes[consumer] = mode
        self.cond.notify_all()

    def request_probe_ends(self, params):
        with self.cond:
            t = self.torrent(params)
            index = params.get("file_index", 0)
            f, (first, last) = t.files[index], t.file_pieces(index)
            head_last = (f["offset"] + min(f["size"], PROBE_END_BYTES) - 1) // t.piece_length
            tail_first = (f["offset"] + max(0, f["size"] - PROBE_END_BYTES)) // t.piece_length
            pieces = sorted(set(range(first, head_last + 1)) | set(range(tail_first, last + 1)))
            self.want(t, params.get("consumer_id") or "probe_init", pieces, "probe")
            return {"pieces": pieces}

    def set_wanted(self, params):
        with self.cond:
            t = self.torrent(params)
            ordered = list(params.get("ordered_pieces") or []) + list(params.get("pieces") or [])
            self.want(t, params["consumer_id"], ordered, params.get("mode"))
            return {"wanted": len(t.wanted[params["consumer_id"]])}

    def release_wanted(self, params):
        with self.cond:
            self.torrent(params).wanted.pop(params["consumer_id"], None)
            self.cond.notify_all()
            return {}

    def boost_torrent(self, params):
        with self.cond:
            t = self.torrent(params)
            t.boosted_at = time.monotonic()
            self.event("boost", f"{t.id} boosted ahead of other torrents")
            return {}

    def get_status(self, params):
        with self.cond:
            t = self.torrent(params)
            now = time.monotonic()
            while t.samples and t.samples[0][0] < now - 5:
                t.samples.popleft()
            seeds = 1 if self.swarm_has(t) else 0
            wanted = sorted({p for order in t.wanted.values() for p in order})
            info = t.info()
            return dict(torrent_id=t.id, name=t.name, total_size=t.total_size, piece_length=t.piece_length,
                        num_pieces=info["num_pieces"], downloaded_bytes=t.downloaded_bytes,
                        download_rate=int(sum(n for _, n in t.samples) / 5), num_peers=seeds + len(t.peers),
                        num_seeds=seeds, have_count=len(t.have), have_pieces=sorted(t.have), wanted_pieces=wanted)

    def get_strict_misses(self, params):
        with self.cond:
            t, consumer = self.torrent(params), params.get("consumer_id")
            sets = t.strict_misses.values() if consumer is None else [t.strict_misses.get(consumer, set())]
            return {"pieces": sorted(set().union(*sets))}

    def clear_strict_misses(self, params):
        with self.cond:
            t, consumer = self.torrent(params), params.get("consumer_id")
            if consumer is None:
                t.strict_misses.clear()
            else:
                t.strict_misses.pop(consumer, None)
            return {}

    def connect_peer(self, params):
        t = self.torrent(params)
        host, port = params["host"], int(params["port"])
        try:
            socket.create_connection((host, port), timeout=5).close()
            with self.cond:
                t.peers.add((host, port))
                self.event("peer", f"{t.id}: connected to {host}:{port}")
            return {"connected": True}
        except OSError as e:
            with self.cond:
                self.event("peer", f"{t.id}: {host}:{port} refused ({e})")
            return {"connected": False}

    def get_diagnostics(self, params):
        with self.cond:
            trackers = [dict(url=u, status="not contacted", http_code=0, peers=0,
                             error="this stand-in engine contacts no tracker", times_in_row=0)
                        for t in self.torrents.values() for u in t.announces]
            return {"trackers": trackers, "events": list(self.events)}

    def ping(self, params):
        return {"pong": True}

    # ---- range server ----

    def serve_file(self, handler, strict):
        parts = urllib.parse.urlparse(handler.path)
        segs = [urllib.parse.unquote(s) for s in parts.path.split("/") if s]
        query = urllib.parse.parse_qs(parts.query)
        try:
            t = self.torrents[segs[1]]
            f = t.files[int(segs[2])]
        except (KeyError, IndexError, ValueError):
            handler.send_error(404)
            return
        consumer = query.get("consumer", ["strict" if strict else "stream"])[0]
        mode = query.get("mode", [None])[0]
        base = f["offset"] + int(query.get("offset", ["0"])[0])
        size = max(0, f["offset"] + f["size"] - base)
        start, end = 0, size - 1
        rng = handler.headers.get("Range", "")
        if rng.startswith("bytes="):
            a, _, b = rng[6:].split(",")[0].partition("-")
            start, end = (size - int(b), size - 1) if not a else (int(a), min(int(b), size - 1) if b else size - 1)
        if size == 0 or start > end:
            handler.send_response(416)
            handler.send_header("Content-Range", f"bytes */{size}")
            handler.end_headers()
            return
        handler.send_response(206 if rng else 200)
        handler.send_header("Accept-Ranges", "bytes")
        handler.send_header("Content-Type", "application/octet-stream")
        handler.send_header("Content-Length", str(end - start + 1))
        if rng:
            handler.send_header("Content-Range", f"bytes {start}-{end}/{size}")
        handler.end_headers()
        if handler.command == "HEAD":
            return
        pos, last = base + start, base + end
        # A small send buffer keeps what is sent ahead of the reader small, so a strict read that
        # reaches a missing piece is close to what the reader really consumed.
        handler.connection.setsockopt(socket.SOL_SOCKET, socket.SO_SNDBUF, 64 * 1024)
        first_piece, last_piece = pos // t.piece_length, last // t.piece_length
        if not strict:
            with self.cond:
                self.want(t, consumer, range(first_piece, last_piece + 1), mode)
                registered = t.wanted[consumer]
        for p in range(first_piece, last_piece + 1):
            if strict and p not in t.have:
                # What was sent may still sit unread in socket buffers. A reader that closes within
                # the grace time never needed this piece; one still waiting did.
                if not self.reader_closed(handler, STRICT_GRACE_SECONDS):
                    with self.cond:
                        t.strict_misses.setdefault(consumer, set()).add(p)
                        self.event("strict", f"{t.id}: strict miss on piece {p} for {consumer}")
                return
            with self.cond:
                # A stream waits for its piece until it arrives, or until its consumer wants
                # other pieces (a seek, a stop) and this read is no longer needed.
                while p not in t.have and not self.stopping and p in t.wanted.get(consumer, ()):
                    if self.reader_closed(handler, 0):
                        # Its reader has gone: what this read wanted goes too, unless replaced since.
                        if t.wanted.get(consumer) is registered:
                            del t.wanted[consumer]
                        return
                    self.cond.wait(0.5)
                if p not in t.have:
                    return
            data = t.read(t.root, p)
            lo = max(pos, p * t.piece_length) - p * t.piece_length
            hi = min(last, (p + 1) * t.piece_length - 1) - p * t.piece_length
            try:
                handler.wfile.write(data[lo:hi + 1])
            except OSError:
                return

    @staticmethod
    def reader_closed(handler, timeout):
        readable = select.select([handler.connection], [], [], timeout)[0]
        try:
            return bool(readable) and handler.connection.recv(1, socket.MSG_PEEK) == b""
        except OSError:
            return True

    def make_server(self):
        engine = self

        class Handler(http.server.BaseHTTPRequestHandler):
            protocol_version = "HTTP/1.1"

            def do_GET(self):
                kind = self.path.lstrip("/").split("/", 1)[0]
                if kind in ("stream", "strict"):
                    engine.serve_file(self, kind == "strict")
                else:
                    self.send_error(404)
                self.close_connection = True

            do_HEAD = do_GET

            def log_message(self, *args):
                pass

        server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
        server.daemon_threads = True
        return server

    # ---- main loop ----

    def run(self):
        server = self.make_server()
        threading.Thread(target=server.serve_forever, daemon=True).start()
        threading.Thread(target=self.download_loop, daemon=True).start()
        self.event("engine", f"started (stand-in engine; swarm folder: {self.swarm or 'none'}, seeding: {self.args.seeding})")
        self.send(dict(event="ready", range_server_url=f"http://127.0.0.1:{server.server_address[1]}",
                       listen_port=self.args.port, listen_interface="127.0.0.1" if self.args.isolated else "0.0.0.0",
                       pid=os.getpid()))
        for line in sys.stdin:
            if not line.strip():
                continue
            req = json.loads(line)
            if req.get("method") == "shutdown":
                self.send(dict(id=req.get("id"), result={}))
                break
            if req.get("method") not in RPC_METHODS:
                self.send(dict(id=req.get("id"), error=dict(message=f"unknown method {req.get('method')}")))
                continue
            threading.Thread(target=self.answer, args=(getattr(self, req["method"]), req), daemon=True).start()
        with self.cond:
            self.stopping = True
            self.cond.notify_all()
        server.shutdown()

    def answer(self, handler, req):
        try:
            self.send(dict(id=req.get("id"), result=handler(req.get("params") or {})))
        except Exception as e:  # the caller gets every failure as an RPC error
            self.send(dict(id=req.get("id"), error=dict(message=f"{type(e).__name__}: {e}")))


def main():
    ap = argparse.ArgumentParser(prog="tvs_engine")
    ap.add_argument("--isolated", action="store_true")
    ap.add_argument("--port", type=int, default=51413)
    ap.add_argument("--log-file")
    ap.add_argument("--seeding", action="store_true")
    Engine(ap.parse_args()).run()


if __name__ == "__main__":
    main()
