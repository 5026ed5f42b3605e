#!/usr/bin/env python3
# Stand-in for one IP camera on the lane (the device the SDK stand-in and ANPR Studio talk to), not a real camera.
"""Listens on one TCP port (TLS with --tls) and speaks JSON lines:
  {"op":"login","user","password"}     -> {"ok":true,"name"} or {"ok":false,"error":1} (1 = wrong login)
  {"op":"frame","format":"bmp"|"jpeg"} -> {"ok":true,"length":n,"captured_at":t} and n bytes of a generated frame
  {"op":"subscribe"}                   -> {"ok":true}, then one {"plate","at"} line per plate the camera sees
  {"op":"plate","plate":"KA01AB1234"}  -> a vehicle passes: subscribers get the plate, frames show it for 10 s
Frame and subscribe need a login first. Run:
  camera_device.py --port 9008 [--host 127.0.0.1] [--user admin] [--password admin] [--name "IN CAMERA"] [--tls]
  camera_device.py --port 9008 --feed KA01AB1234       (feeds one plate to a running camera)
"""
import argparse, json, os, socket, socketserver, ssl, struct, subprocess, tempfile, threading, time

GLYPHS = dict(zip("0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ:-", (int(h, 16) for h in (
    "7b6f 2c97 73e7 73cf 5bc9 79cf 79ef 7249 7bef 7bcf 2bed 6bae 3923 6b6e 79a7 79a4 396b 5bed 7497 "
    "126a 5bad 4927 5fed 6b6d 2b6a 6ba4 2b73 6bad 388e 7492 5b6f 5b6a 5bfd 5aad 5a92 72a7 0410 01c0").split())))
COLUMNS, ROWS = 40, 30  # the frame is 320 x 240 pixels drawn in 8 x 8 blocks
DC_BITS = [0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0]


def text(cells, row, column, value, shade):
    for char in value.upper():
        bits = GLYPHS.get(char, 0)
        for y in range(5):
            for x in range(3):
                if bits >> (14 - y * 3 - x) & 1 and 0 <= column + x < COLUMNS:
                    cells[row + y][column + x] = shade
        column += 4


def frame(name, plate):
    """One grey level per 8 x 8 block: a moving bar shows the picture is live."""
    now = time.time()
    cells = [[40 + y * 2 for _ in range(COLUMNS)] for y in range(ROWS)]
    bar = int(now * 4) % COLUMNS
    for y in range(ROWS):
        cells[y][bar] = 120
    text(cells, 1, 1, name[:10], 230)
    text(cells, 8, 1, time.strftime("%H:%M:%S", time.localtime(now)), 200)
    if plate:
        for y in range(16, 25):
            cells[y] = [225] * COLUMNS
        text(cells, 18, 0, plate[:10], 20)
    return cells, now


def bmp(cells):
    width, height = COLUMNS * 8, ROWS * 8
    rows = b"".join(bytes(v for v in cells[y // 8] for _ in range(24)) for y in reversed(range(height)))
    return (b"BM" + struct.pack("<IHHI", 54 + len(rows), 0, 0, 54)
            + struct.pack("<IiiHHIIiiII", 40, width, height, 1, 24, 0, len(rows), 2835, 2835, 0, 0) + rows)


def jpeg(cells):
    """Baseline greyscale JPEG; a flat block has only a DC coefficient, so each block is its DC and an end-of-block."""
    codes, code, value = {}, 0, 0
    for length, count in enumerate(DC_BITS, 1):
        for _ in range(count):
            codes[value] = (code, length)
            code, value = code + 1, value + 1
        code <<= 1
    bits, previous = [], 0
    for row in cells:
        for shade in row:
            dc = 8 * (shade - 128)
            diff, previous = dc - previous, dc
            size = abs(diff).bit_length()
            prefix, length = codes[size]
            bits.append(format(prefix, "0%db" % length))
            if size:
                bits.append(format(diff if diff > 0 else diff + (1 << size) - 1, "0%db" % size))
            bits.append("0")  # end of block in the one-symbol AC table
    stream = "".join(bits)
    stream += "1" * (-len(stream) % 8)
    data = bytes(int(stream[i:i + 8], 2) for i in range(0, len(stream), 8)).replace(b"\xff", b"\xff\x00")
    return (b"\xff\xd8\xff\xdb\x00\x43\x00" + bytes([1] * 64)
            + b"\xff\xc0\x00\x0b\x08" + struct.pack(">HH", ROWS * 8, COLUMNS * 8) + b"\x01\x01\x11\x00"
            + b"\xff\xc4\x00\x1f\x00" + bytes(DC_BITS) + bytes(range(12))
            + b"\xff\xc4\x00\x14\x10\x01" + bytes(15) + b"\x00"
            + b"\xff\xda\x00\x08\x01\x01\x00\x00\x3f\x00" + data + b"\xff\xd9")


class Camera(socketserver.ThreadingTCPServer):
    daemon_threads = allow_reuse_address = True

    def __init__(self, options):
        self.options, self.plate, self.seen, self.subscribers, self.lock = options, "", 0.0, [], threading.Lock()
        self.context = None
        if options.tls:
            folder = tempfile.mkdtemp()
            cert, key = os.path.join(folder, "camera.crt"), os.path.join(folder, "camera.key")
            subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj",
                            "/CN=" + options.name, "-keyout", key, "-out", cert], check=True, capture_output=True)
            self.context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            self.context.load_cert_chain(cert, key)
        super().__init__((options.host, options.port), Link)

    def get_request(self):
        connection, address = super().get_request()
        if self.context:  # the handshake runs on the link's own thread, at its first read
            connection = self.context.wrap_socket(connection, server_side=True, do_handshake_on_connect=False)
        return connection, address

    def see(self, plate):
        with self.lock:
            self.plate, self.seen = plate, time.time()
            line = (json.dumps({"plate": plate, "at": self.seen}) + "\n").encode()
            for subscriber in list(self.subscribers):
                try:
                    subscriber.sendall(line)
                except OSError:
                    self.subscribers.remove(subscriber)
            return len(self.subscribers)


class Link(socketserver.StreamRequestHandler):
    def reply(self, value, data=b""):
        self.wfile.write((json.dumps(value) + "\n").encode() + data)

    def handle(self):
        camera, signed_in = self.server, False
        for line in self.rfile:
            try:
                request = json.loads(line)
            except ValueError:
                return
            op = request.get("op")
            if op == "login":
                signed_in = (request.get("user"), request.get("password")) == (camera.options.user, camera.options.password)
                self.reply({"ok": True, "name": camera.options.name} if signed_in else {"ok": False, "error": 1})
            elif op == "plate":
                self.reply({"ok": True, "subscribers": camera.see(str(request.get("plate", ""))[:16].upper())})
            elif not signed_in:
                self.reply({"ok": False, "error": 2})
            elif op == "frame":
                cells, at = frame(camera.options.name, camera.plate if time.time() - camera.seen < 10 else "")
                data = jpeg(cells) if request.get("format") == "jpeg" else bmp(cells)
                self.reply({"ok": True, "length": len(data), "captured_at": at}, data)
            elif op == "subscribe":
                self.reply({"ok": True})
                with camera.lock:
                    camera.subscribers.append(self.connection)
                for _ in self.rfile:  # stays open until the client leaves
                    pass
                with camera.lock:
                    if self.connection in camera.subscribers:
                        camera.subscribers.remove(self.connection)
                return
            else:
                self.reply({"ok": False, "error": 4})


def main():
    parser = argparse.ArgumentParser(description="Stand-in IP camera")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=9008)
    parser.add_argument("--user", default="admin")
    parser.add_argument("--password", default="admin")
    parser.add_argument("--name", default="LANE CAMERA")
    parser.add_argument("--tls", action="store_true")
    parser.add_argument("--feed")
    options = parser.parse_args()
    if options.feed:
        with socket.create_connection((options.host, options.port), 3) as link:
            if options.tls:
                link = ssl._create_unverified_context().wrap_socket(link)
            link.sendall((json.dumps({"op": "plate", "plate": options.feed}) + "\n").encode())
            print(link.makefile().readline().strip())
        return
    server = Camera(options)
    print("camera listening on %s:%d" % server.server_address[:2], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
