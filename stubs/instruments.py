"""Stand-in for the station's measuring instruments and its water sampler on serial lines.

Replaces the analysers and meters on the instrument ports (Equipment.Eq_ComName) and the water sampler
(SqliteConfig SamplePort). Each reply is computed from the request.

Usage: python3 stubs/instruments.py LINK=PROTOCOL:ADDR[:MAPFILE] ...
  PROTOCOL  MODBUS-RTU, MODBUS-RTU(E+H), MODBUS-RTU(LiHe), MODBUS-RTU(HSJ) (Ouman, ODMeasure), HSJ-II,
            EMCC_4-20mA, or SAMPLER (water sampler)
  ADDR      Modbus address (decimal) or the ASCII address characters (HSJ-II, EMCC_4-20mA)
  MAPFILE   JSON, read again on each request:
            Modbus family and SAMPLER: {"1000": "00 01 07 e8 ...", ...}: register address (hex) -> bytes laid
              out from that register on; reads (03, 04) are answered from it, missing registers read 0;
              "badcrc": N makes the first N replies of this device carry a wrong CRC.
            HSJ-II: {"time": "yyMMddHHmm", "value": "1.23", "flag": "N"}
            EMCC_4-20mA: {"mA": [12.0, 4.0, ...]} (8 channels)
Several specs may name the same link: one line, several addresses.
Modbus requests with a bad CRC get no reply; writes (05, 06, 10) are echoed; the sampler answers
AA 39 3x BB with CC DD.
"""
import time

from ptyserve import crc_ok, load_json, main_args, serve, with_crc

MODBUS = ("MODBUS-RTU", "MODBUS-RTU(E+H)", "MODBUS-RTU(LiHe)", "MODBUS-RTU(HSJ)", "SAMPLER")
bad_sent = {}


def registers(device_map, start, qty):
    regs = {}
    for key, value in device_map.items():
        try:
            base = int(key, 16)
        except ValueError:
            continue
        data = bytes.fromhex(value)
        data += b"\0" * (len(data) % 2)
        for i in range(len(data) // 2):
            regs[base + i] = data[2 * i:2 * i + 2]
    return b"".join(regs.get(start + i, b"\0\0") for i in range(qty))


def modbus(devices, request):
    if len(request) == 4 and request[0] == 0xAA and request[1] == 0x39 and request[3] == 0xBB:
        return bytes([0xCC, 0xDD]) if any(p == "SAMPLER" for p, _, _ in devices) else None
    if not crc_ok(request):
        return None
    for protocol, addr, path in devices:
        if protocol in MODBUS and int(addr) == request[0]:
            device_map = load_json(path) if path else {}
            if request[1] in (3, 4):
                start = int.from_bytes(request[2:4], "big")
                qty = int.from_bytes(request[4:6], "big")
                data = registers(device_map, start, qty)
                reply = with_crc(bytes([request[0], request[1], len(data)]) + data)
            else:
                reply = request
            key = (id(devices), addr)
            if bad_sent.get(key, 0) < device_map.get("badcrc", 0):
                bad_sent[key] = bad_sent.get(key, 0) + 1
                reply = reply[:-1] + bytes([reply[-1] ^ 0xFF])
            return reply
    return None


def ascii_device(devices, request):
    if not (request.startswith(b"#") and request.endswith(b"\r")):
        return None
    body = request[1:-1].decode("ascii", "replace")
    for protocol, addr, path in devices:
        device_map = load_json(path) if path else {}
        if protocol == "HSJ-II" and body[:-1] == addr and body[-1:] in ("0", "1"):
            stamp = device_map.get("time", time.strftime("%y%m%d%H%M"))
            value = device_map.get("value", "0.00")
            return (">" + addr.rjust(2, "0")[-2:] + "000" + stamp + value + device_map.get("flag", "N") + "\r").encode("ascii")
        if protocol == "EMCC_4-20mA" and body in (addr.rjust(2, "0"), addr + "1"):
            channels = (device_map.get("mA", []) + [4.0] * 8)[:8]
            return (">" + "".join(("%07.4f" % v)[:7] for v in channels) + "\r").encode("ascii")
    return None


def handler(devices):
    def reply(request):
        return ascii_device(devices, request) or modbus(devices, request)
    return reply


def main():
    links = {}
    for link, spec in main_args():
        parts = spec.split(":", 2)
        links.setdefault(link, []).append((parts[0], parts[1], parts[2] if len(parts) > 2 else None))
    serve({link: handler(devices) for link, devices in links.items()})


if __name__ == "__main__":
    main()
