# Stand-in for the local ANPR Studio (python -m valredex_anpr.server), not the real program.
"""Started the way ValreDex starts the Studio, from this folder:
    python3 -m valredex_anpr.server --port 41832 --lane IN   (or --port 41831 for a single camera)
It writes runtime[/<lane>]/desktop-connection.json {enabled, port, token, session} and answers on
http://127.0.0.1:<port> (header X-ValreDex-Token) the routes the desktop calls: state, camera start/stop,
plate events, JPEG preview and snapshot, camera audit, and Camera Live (POST /api/live, GET /api/live/frames).

Saved cameras are runtime[/<lane>]/camera-profiles.json:
    {"schema": 1, "profiles": [{"id": "<32 hex>", "name": "IN camera", "lane": "IN", "url": "rtsp://admin:admin@127.0.0.1:9008/"}]}
A url names a stand-in camera (stubs/IPCamera/camera_device.py): a started camera's frames are the previews,
and each plate it sees becomes a desktop event and an audit record. No OCR runs here.

Options for runs on this machine, where ValreDex accepts only drive-letter Studio folders:
    --link    writes this lane's port, token and session into ValreDex's Anpr/connection.json
    --start   starts the first saved camera with forwarding on
    --no-scan Camera Live sweeps no LAN (for tests on the host network)
"""
import argparse, base64, concurrent.futures, fcntl, hashlib, http.server, ipaddress, json, os, re, secrets
import socket, ssl, struct, threading, time, urllib.parse

FOLDER = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
PLACEHOLDER = "C:\\ValreDex\\ANPR"
STOPPED = "Source stopped. Check the video or camera connection."


def read_json(path, fallback):
    try:
        with open(path, encoding="utf-8") as handle:
            return json.load(handle)
    except (OSError, ValueError):
        return fallback


def write_json(path, value):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path + ".tmp", "w", encoding="utf-8") as handle:
        json.dump(value, handle, indent=1)
    os.replace(path + ".tmp", path)


class CameraError(ValueError):
    """A camera problem worth showing as it is."""


def address(url):
    parts = urllib.parse.urlsplit(url or "")
    if parts.scheme not in ("rtsp", "rtsps") or not parts.hostname:
        raise CameraError("Enter the camera IP address.")
    return parts, parts.hostname, parts.port or (322 if parts.scheme == "rtsps" else 554)


def certificate(host, port):
    """SHA-256 of the camera's TLS certificate, lower-case hex."""
    with socket.create_connection((host, port), 2) as raw:
        with ssl._create_unverified_context().wrap_socket(raw) as tls:
            return hashlib.sha256(tls.getpeercert(True)).hexdigest()


class CameraLink:
    """One link to a stand-in camera: a login, then frames or a plate subscription."""

    def __init__(self, url, pins):
        parts, host, port = address(url)
        sock = socket.create_connection((host, port), 2)
        if parts.scheme == "rtsps":
            sock = ssl._create_unverified_context().wrap_socket(sock)
            if pins.get("%s|%d" % (host, port)) != hashlib.sha256(sock.getpeercert(True)).hexdigest():
                sock.close()
                raise CameraError("Camera certificate is not paired.")
        sock.settimeout(5)
        self.sock, self.file = sock, sock.makefile("rwb")
        user, password = urllib.parse.unquote(parts.username or ""), urllib.parse.unquote(parts.password or "")
        if not self.call({"op": "login", "user": user, "password": password}).get("ok"):
            self.close()
            raise CameraError("Camera did not accept the login.")

    def call(self, request):
        self.file.write((json.dumps(request) + "\n").encode())
        self.file.flush()
        reply = json.loads(self.file.readline() or b"{}")
        reply["data"] = self.file.read(reply.get("length", 0))
        return reply

    def frame(self):
        reply = self.call({"op": "frame", "format": "jpeg"})
        if not reply.get("ok"):
            raise CameraError("Camera sent no frame.")
        return reply["data"], reply["captured_at"]

    def plates(self):
        self.call({"op": "subscribe"})
        self.sock.settimeout(None)
        for line in self.file:
            yield json.loads(line)["plate"]

    def close(self):
        self.sock.close()


class Studio:
    def __init__(self, options):
        self.port, self.lane, self.scan = options.port, options.lane, not options.no_scan
        self.runtime = os.path.join(FOLDER, "runtime", *([options.lane] if options.lane else []))
        self.session, self.token = secrets.token_hex(16), secrets.token_urlsafe(32)
        self.lock = threading.Lock()
        self.run_id, self.mode, self.active, self.export, self.error, self.health = 0, "idle", False, False, None, "offline"
        self.profile, self.frame, self.events, self.last_event = None, None, [], 0
        self.scope, self.journal, self.records, self.revision = None, secrets.token_hex(16), {}, 0
        self.live = Live(self)

    def handshake(self):
        write_json(os.path.join(self.runtime, "desktop-connection.json"),
                   {"enabled": True, "port": self.port, "token": self.token, "session": self.session})

    def profiles(self):
        data = read_json(os.path.join(self.runtime, "camera-profiles.json"), {})
        return [p for p in data.get("profiles", []) if p.get("lane") in ("IN", "OUT")][:12]

    def pins(self):
        return read_json(os.path.join(self.runtime, "camera-trust.json"), {}).get("pins", {})

    def current_lane(self):
        return self.profile["lane"] if self.profile else self.lane

    def state(self):
        return {"session": self.session, "version": "0.4.6", "ready": True, "error": self.error,
                "status": ("Camera " + self.health) if self.active else "Idle", "export": self.export,
                "mode": self.mode, "active": self.active, "lane": self.current_lane(), "camera_health": self.health,
                "audit_error": None, "scene_error": None, "movement_error": None}

    def camera_page(self):
        return {"session": self.session, "run_id": self.run_id,
                "profiles": [{"id": p["id"], "name": p["name"], "lane": p["lane"]} for p in self.profiles()],
                "state": {"active": self.active, "probe_running": False, "mode": self.mode, "error": self.error,
                          "ready": True, "fixed_lane": self.lane, "lane": self.current_lane(), "export": self.export,
                          "camera_health": self.health}}

    def command(self, body):
        with self.lock:
            if body.get("session") != self.session or body.get("run_id") != self.run_id:
                return 409, {"session": self.session, "error": "Camera changed in Studio."}
            if body.get("action") == "start":
                profile = next((p for p in self.profiles() if p["id"] == body.get("profile_id")), None)
                if self.active or profile is None or (self.lane and profile["lane"] != self.lane):
                    return 409, {"session": self.session, "error": "This camera cannot start now."}
                self.start(profile, body.get("forward") is True)
            elif body.get("action") == "stop":
                self.mode, self.active, self.export, self.profile, self.frame = "idle", False, False, None, None
                self.error, self.health, self.run_id = None, "offline", self.run_id + 1
            else:
                return 400, {"session": self.session, "error": "Unknown camera action."}
        return 200, self.camera_page()

    def start(self, profile, forward):
        self.mode, self.active, self.export, self.profile, self.health = "camera", True, forward, profile, "reconnecting"
        self.run_id += 1
        for work in (self.watch_frames, self.watch_plates):
            threading.Thread(target=work, args=(self.run_id, profile["url"]), daemon=True).start()

    def running(self, run):
        return self.active and self.run_id == run

    def watch_frames(self, run, url):
        while self.running(run):
            try:
                link = CameraLink(url, self.pins())
                while self.running(run):
                    self.frame = link.frame()
                    self.error, self.health = None, "live"
                    time.sleep(0.25)
                link.close()
            except (OSError, ValueError):
                if self.running(run):
                    self.error, self.health, self.frame = STOPPED, "reconnecting", None
                time.sleep(1)

    def watch_plates(self, run, url):
        while self.running(run):
            try:
                link = CameraLink(url, self.pins())
                for plate in link.plates():
                    if not self.running(run):
                        break
                    self.observe(plate)
                link.close()
            except (OSError, ValueError):
                time.sleep(1)

    def observe(self, plate):
        """A plate the camera saw: one desktop event, and one audit record per plate and lane visit."""
        now, lane = time.time(), self.current_lane()
        while (not self.frame or self.frame[1] < now) and time.time() < now + 1:
            time.sleep(0.05)  # the evidence photo is the first frame showing the vehicle
        with self.lock:
            self.last_event += 1
            self.events = (self.events + [{"id": self.last_event, "lane": lane, "source": "camera",
                                           "eligible_for_desktop": self.export, "requires_confirmation": True,
                                           "confidence": 0.95, "captured_at": now, "first_seen_at": now,
                                           "plate": plate}])[-50:]
            if not re.fullmatch("[A-Z0-9]{6,12}", plate):
                return
            self.revision += 1
            record = next((r for r in self.records.values() if r["plate"] == plate and r["lane"] == lane
                           and now - r["last_seen"] <= 60), None)
            if record:
                record.update(last_seen=now, reads=record["reads"] + 1, revision=self.revision)
            else:
                record = {"id": secrets.token_hex(16), "lane": lane, "plate": plate, "first_seen": now,
                          "last_seen": now, "confidence": 0.95, "revision": self.revision, "reads": 1,
                          "has_evidence": self.frame is not None, "jpeg": self.frame[0] if self.frame else None}
                self.records[record["id"]] = record

    def audit(self, after):
        batch = sorted((r for r in self.records.values() if r["revision"] > after), key=lambda r: r["revision"])[:50]
        return {"session": self.session, "schema": 1, "scope": self.scope, "journal": self.journal, "after": after,
                "next": batch[-1]["revision"] if batch else max(after, 0), "error": None,
                "records": [{k: v for k, v in r.items() if k != "jpeg"} for r in batch]}


class Live:
    """Camera Live: the saved cameras of the Studio folders and of the desktop's watch folder, a LAN
    scan for RTSP ports, certificate pairing, and frames of the watched cameras."""

    def __init__(self, studio):
        self.studio, self.roots, self.watch_root, self.found = studio, [], None, []
        self.reach, self.status, self.frames, self.watching, self.lock = {}, {}, {}, {}, threading.Lock()

    def saved(self):
        cameras = []
        for root in self.roots:
            for p in read_json(os.path.join(root, "camera-profiles.json"), {}).get("profiles", []):
                cameras.append({"key": p["id"], "name": p["name"], "lane": p.get("lane"), "url": p["url"]})
        if self.watch_root:
            cameras += read_json(os.path.join(self.watch_root, "camera-live.json"), {}).get("cameras", [])
        unique = {}
        for camera in cameras:
            unique.setdefault(camera["key"], camera)
        return list(unique.values())

    def pins(self):
        pins = {}
        for folder in self.roots + ([self.watch_root] if self.watch_root else []):
            pins.update(read_json(os.path.join(folder, "camera-trust.json"), {}).get("pins", {}))
        return pins

    def cameras(self):
        listed, hosts = [], set()
        for camera in self.saved():
            host = address(camera["url"])[1]
            hosts.add(host)
            listed.append({"key": camera["key"], "name": camera["name"], "host": host, "lane": camera.get("lane"),
                           "saved": True, "status": self.status.get(camera["key"], "Saved camera"),
                           "reachable": self.reach.get(camera["key"], False)})
        for host, port in self.found:
            if host not in hosts:
                listed.append({"key": "lan-%s-%d" % (host, port), "name": "Camera " + host, "host": host,
                               "lane": None, "saved": False, "status": "Found on LAN · port %d" % port,
                               "reachable": True})
        return listed

    def handle(self, command):
        action = command.get("action")
        if action == "init":
            self.roots = [r for r in command.get("roots", []) if isinstance(r, str)][:12]
            self.watch_root = command.get("watch_root")
            return {"cameras": self.cameras()}
        if action == "catalog":
            issues = self.catalog(command.get("scan") is True)
            return {"cameras": self.cameras(), "issues": issues}
        if action == "watch":
            keys, generation = command.get("keys", []), command.get("generation", 0)
            urls = {c["key"]: c["url"] for c in self.saved() if c["key"] in keys}
            with self.lock:
                self.watching, self.frames = {key: generation for key in urls}, {}
            for key, url in urls.items():
                threading.Thread(target=self.watch, args=(key, url, generation), daemon=True).start()
            return {"watching": len(urls)}
        if action == "inspect":
            parts, host, port = address(command.get("url"))
            pin = certificate(host, port)
            saved = self.pins().get("%s|%d" % (host, port))
            return {"trusted": saved == pin, "host": host, "sha256": pin, "changed": saved is not None and saved != pin}
        if action == "save":
            return self.save(command)
        raise CameraError("Unknown Camera Live action.")

    def catalog(self, scan):
        reach = lambda camera: self.open(address(camera["url"])[1:])
        with concurrent.futures.ThreadPoolExecutor(8) as pool:
            saved = self.saved()
            self.reach = dict(zip((c["key"] for c in saved), pool.map(reach, saved)))
        if not scan:
            return []
        if not self.studio.scan:
            return ["LAN scan is off in this ANPR Studio."]
        targets = [(prefix + str(host), port) for prefix, own in lan_prefixes() for host in range(1, 255)
                   if prefix + str(host) != own for port in (554, 322)]
        if not targets:
            return ["No private LAN adapter found on this PC."]
        with concurrent.futures.ThreadPoolExecutor(32) as pool:
            self.found = [t for t, up in zip(targets, pool.map(self.open, targets)) if up]
        return []

    @staticmethod
    def open(target):
        try:
            socket.create_connection(target, 0.4).close()
            return True
        except OSError:
            return False

    def watch(self, key, url, generation):
        while self.watching.get(key) == generation:
            try:
                link = CameraLink(url, self.pins())
                while self.watching.get(key) == generation:
                    jpeg, at = link.frame()
                    self.put(key, {"generation": generation, "status": "Live", "captured_at": at,
                                   "jpeg": base64.b64encode(jpeg).decode()})
                    time.sleep(0.5)
                link.close()
            except (OSError, ValueError) as error:
                self.put(key, {"generation": generation, "captured_at": time.time(),
                               "status": str(error) if isinstance(error, CameraError) else "Camera unreachable"})
                time.sleep(2)

    def put(self, key, frame):
        with self.lock:
            if self.watching.get(key) == frame["generation"]:
                self.frames[key] = frame
                self.status[key] = frame["status"]

    def take(self):
        with self.lock:
            frames, self.frames = self.frames, {}
        return frames

    def save(self, command):
        name, lane, url = (command.get("name") or "").strip(), command.get("lane"), command.get("url")
        if not 0 < len(name) <= 60 or lane not in ("IN", "OUT") or not self.watch_root:
            raise CameraError("Enter a camera name and lane.")
        parts, host, port = address(url)
        pins, key = self.pins(), "%s|%d" % (host, port)
        if parts.scheme == "rtsps":
            pin = certificate(host, port)
            if pins.get(key) != pin:
                if command.get("approved_pin") != pin:
                    raise CameraError("The camera certificate changed. Check it again before saving.")
                trust = read_json(os.path.join(self.watch_root, "camera-trust.json"), {"schema": 1, "pins": {}})
                trust["pins"][key] = pins[key] = pin
                write_json(os.path.join(self.watch_root, "camera-trust.json"), trust)
        CameraLink(url, pins).close()
        store = read_json(os.path.join(self.watch_root, "camera-live.json"), {"schema": 1, "cameras": []})
        saved = hashlib.sha256(("%s|%d|%s|%s" % (host, port, parts.path, parts.query)).encode()).hexdigest()[:32]
        store["cameras"] = [c for c in store["cameras"] if c["key"] != saved] + [
            {"key": saved, "name": name, "lane": lane, "url": url}]
        write_json(os.path.join(self.watch_root, "camera-live.json"), store)
        return {"saved_key": saved}


def lan_prefixes():
    """(a.b.c., own address) of each up, non-loopback interface with a private (RFC 1918) IPv4 address."""
    found = []
    for _, name in socket.if_nameindex():
        probe = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        try:
            request = struct.pack("256s", name.encode()[:15])
            flags = struct.unpack("H", fcntl.ioctl(probe, 0x8913, request)[16:18])[0]
            own = socket.inet_ntoa(fcntl.ioctl(probe, 0x8915, request)[20:24])
        except OSError:
            continue
        finally:
            probe.close()
        private = any(ipaddress.ip_address(own) in ipaddress.ip_network(n)
                      for n in ("10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16"))
        if flags & 1 and not flags & 8 and private:
            found.append((own.rsplit(".", 1)[0] + ".", own))
    return found


class Handler(http.server.BaseHTTPRequestHandler):
    studio = None

    def log_message(self, *args):
        pass

    def send(self, status, body, kind="application/json", headers=()):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)

    def route(self):
        parts = urllib.parse.urlsplit(self.path)
        query = {k: v[0] for k, v in urllib.parse.parse_qs(parts.query).items()}
        return parts.path, query

    def allowed(self, path):
        if path == "/":
            with open(os.path.join(FOLDER, "web", "index.html"), "rb") as page:
                self.send(200, page.read(), "text/html")
            return False
        if self.headers.get("X-ValreDex-Token") != self.studio.token:
            self.send(401, {"error": "Token required."})
            return False
        return True

    def do_GET(self):
        path, query = self.route()
        studio = self.studio
        if not self.allowed(path):
            return
        scoped = query.get("scope") == studio.scope and studio.scope is not None
        if path == "/api/state":
            self.send(200, studio.state())
        elif path == "/api/desktop/camera":
            self.send(200, studio.camera_page())
        elif path == "/api/events":
            after = int(query.get("after", "0"))
            with studio.lock:
                events = [e for e in studio.events if e["id"] > after][:50]
            self.send(200, {"session": studio.session, "schema": 1, "last_id": studio.last_event, "events": events})
        elif path in ("/api/preview", "/api/snapshot"):
            frame = studio.frame if studio.active else None
            self.send(200, frame[0] if frame else b"", "image/jpeg", [
                ("X-ValreDex-Session", studio.session), ("X-ValreDex-Source", "camera" if studio.active else "idle"),
                ("X-ValreDex-Lane", studio.current_lane() or ""), ("X-ValreDex-Active", "1" if frame else "0"),
                ("X-ValreDex-Captured-At", repr(frame[1]) if frame else "0"),
                ("X-ValreDex-Forwarding", "1" if studio.export else "0")])
        elif path == "/api/audit" and scoped:
            with studio.lock:
                self.send(200, studio.audit(int(query.get("after", "0"))))
        elif path == "/api/audit/evidence" and scoped:
            record = studio.records.get(query.get("id"))
            jpeg = record and record["jpeg"]
            self.send(200, {"session": studio.session, "jpeg": base64.b64encode(jpeg).decode() if jpeg else None})
        elif path in ("/api/audit/scenes", "/api/audit/clips") and scoped:
            # This Studio records no scene photos and no movement clips.
            self.send(200, {"session": studio.session, "journal": studio.journal, "records": [], "clips": []})
        elif path == "/api/live/frames":
            self.send(200, {"session": studio.session, "frames": studio.live.take()})
        else:
            self.send(404, {"error": "Not found."})

    def do_POST(self):
        path, _ = self.route()
        studio = self.studio
        length = int(self.headers.get("Content-Length") or 0)
        if not self.allowed(path):
            return
        try:
            body = json.loads(self.rfile.read(min(length, 65536)) or b"{}")
        except ValueError:
            return self.send(400, {"error": "Malformed request."})
        if path == "/api/desktop/camera":
            self.send(*studio.command(body))
        elif path == "/api/audit/bind" and re.fullmatch("[a-f0-9]{64}", str(body.get("scope"))):
            studio.scope = body["scope"]
            self.send(200, {"session": studio.session, "scope": studio.scope, "journal": studio.journal})
        elif path == "/api/live":
            try:
                reply = studio.live.handle(body)
            except (OSError, ValueError) as error:
                reply = {"error": str(error) if isinstance(error, ValueError)
                         else "Camera did not answer. Check its IP address and port."}
            self.send(200, dict(reply, session=studio.session))
        else:
            self.send(404, {"error": "Not found."})


def link(studio):
    """Writes this Studio's port, token and session into ValreDex's link settings for its lane."""
    root = os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share")
    path = os.path.join(root, "ValreDex", "Desktop", "Anpr", "connection.json")
    entry = {"enabled": True, "studio_folder": PLACEHOLDER, "port": studio.port, "token": studio.token,
             "session": studio.session}
    settings = read_json(path, {})
    if studio.lane:
        settings.update(enabled=True, dual_camera=True)
        settings.setdefault("lanes", {})[studio.lane] = dict(entry, lane=studio.lane)
    else:
        settings = entry
    write_json(path, settings)


def main():
    parser = argparse.ArgumentParser(description="ANPR Studio stand-in")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--lane", choices=("IN", "OUT"))
    parser.add_argument("--link", action="store_true")
    parser.add_argument("--start", action="store_true")
    parser.add_argument("--no-scan", action="store_true")
    options = parser.parse_args()
    studio = Studio(options)
    Handler.studio = studio
    server = http.server.ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.daemon_threads = True
    studio.handshake()
    if options.link:
        link(studio)
    if options.start and studio.profiles():
        with studio.lock:
            studio.start(studio.profiles()[0], True)
    print("ANPR Studio stand-in on 127.0.0.1:%d, session %s" % (options.port, studio.session), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
