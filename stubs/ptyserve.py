"""Stand-in wiring for serial devices: serves devices on pseudo-terminals.

Not a device itself: it gives every device stand-in in stubs/ (instruments, water sampler, PLC,
sensors, air conditioner) a pty whose slave is linked at a stable path that the station's port
settings name, splits the incoming bytes into requests (a request ends when the line is quiet),
hands each request to the device's handler and writes back the handler's reply.
Every request and reply is printed on standard output as hex, one line each.
"""
import json
import os
import select
import sys
import time
import tty

QUIET = 0.03


def crc16(data):
    """Modbus CRC-16 (poly 0xA001, init 0xFFFF); returned as the two wire bytes, low first."""
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return bytes([crc & 0xFF, crc >> 8])


def crc_ok(frame):
    return len(frame) >= 4 and crc16(frame[:-2]) == frame[-2:]


def with_crc(frame):
    return bytes(frame) + crc16(frame)


def load_json(path, default=None):
    """Reads a JSON file again on each call, so a test or run can change it while the stand-in runs."""
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return {} if default is None else default


def open_pty(link):
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    return master, slave


def serve(devices):
    """devices: {link path: handler(request bytes) -> reply bytes or None}. Runs until killed."""
    ports = {}
    for link, handler in devices.items():
        master, slave = open_pty(link)
        ports[master] = (link, handler, slave)
    buffers = {fd: b"" for fd in ports}
    print("ready", flush=True)
    while True:
        readable, _, _ = select.select(list(ports), [], [], QUIET)
        for fd in readable:
            try:
                buffers[fd] += os.read(fd, 4096)
            except OSError:
                pass
        for fd in ports:
            if buffers[fd] and fd not in readable:
                request, buffers[fd] = buffers[fd], b""
                link, handler, _ = ports[fd]
                print(os.path.basename(link), "<", request.hex(" "), flush=True)
                reply = handler(request)
                if reply:
                    os.write(fd, reply)
                    print(os.path.basename(link), ">", reply.hex(" "), flush=True)


def main_args():
    """Arguments of the form LINK=SPEC; returns a list of (link, spec)."""
    pairs = []
    for arg in sys.argv[1:]:
        if "=" in arg:
            link, spec = arg.split("=", 1)
            pairs.append((os.path.abspath(link), spec))
    return pairs
