"""Stand-in for the station PLC: a Modbus RTU slave on the port the setting SystemSerialPort names (slave PLCAddress).

Coils are the valves and pumps: fc 05 switches one (the request is echoed), fc 01 reads one.
Discrete inputs are the signals: fc 02 reads one from the JSON map, re-read on each request, so a test or a run can
raise a signal while a flow waits for it. Map: {"inputs": {"4": 1}, "coils": {"6": 1}} ("coils" is the state at start).
The PLC program's reset frame (fc 00, `A 00 00 01 00 02 00 00 crc`) switches every coil off and is answered
`A 05 00 00 00 00 crc`. Frames with a bad CRC or for another slave get no answer.
Prints what it did: "plc coil 3 on", "plc read input 4 off", "plc reset".

usage: python3 plc.py LINK=ADDRESS[:MAP.json] [LINK=ADDRESS[:MAP.json] ...]
"""
from ptyserve import crc_ok, with_crc, load_json, serve, main_args


def say(text):
    print("plc " + text, flush=True)


def plc(address, path):
    coils = {int(k): bool(v) for k, v in load_json(path).get("coils", {}).items()} if path else {}

    def handle(request):
        if not crc_ok(request) or request[0] != address:
            return None
        fc = request[1]
        if fc == 0x00 and len(request) == 10:
            coils.clear()
            say("reset")
            return with_crc([address, 0x05, 0, 0, 0, 0])
        if len(request) != 8:
            return None
        number = int.from_bytes(request[2:4], "big")
        if fc == 0x05:
            coils[number] = request[4:6] == b"\xff\x00"
            say("coil %d %s" % (number, "on" if coils[number] else "off"))
            return request
        if fc == 0x01:
            on = coils.get(number, False)
            say("read coil %d %s" % (number, "on" if on else "off"))
            return with_crc([address, 0x01, 1, 1 if on else 0])
        if fc == 0x02:
            on = bool(load_json(path).get("inputs", {}).get(str(number), 0)) if path else False
            say("read input %d %s" % (number, "on" if on else "off"))
            return with_crc([address, 0x02, 1, 1 if on else 0])
        return with_crc([address, fc | 0x80, 0x01])

    return handle


if __name__ == "__main__":
    devices = {}
    for link, spec in main_args():
        address, _, path = spec.partition(":")
        devices[link] = plc(int(address), path)
    serve(devices)
