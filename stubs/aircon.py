"""Stand-in for the cabinet air conditioner on the port the setting AIRConditionPort names (address AIRConditionAdr):
the ASCII frames of AIRConditionOperator, `~ VER ADR CID1 CID2 LENGTH INFO CHKSUM \\r` (YD/T 1363 style).

The request CHKSUM (two's complement of the ASCII sum, 4 hex digits) and LENGTH (LCHKSUM + 12-bit length) are
checked; replies carry RTN, the standard LENGTH and the standard CHKSUM. RTN 00 = done, 02 = bad CHKSUM,
03 = bad LENGTH, 04 = unknown CID2, 06 = invalid INFO. The switches (CID2 45: device 1x, cooling 2x, heating 3x;
x=0 on, F off) and the set temperatures (CID2 49: parameter code + 4 hex of degrees x 100) are kept in memory;
run state (CID2 43) is device, inside fan (runs with the device), outside fan (runs with cooling) and heating.
Analog values (CID2 42) and alarms (CID2 44) come from the JSON map, re-read on each request:
{"analog": [inside, supply air, volts, amps], "alarms": [7 flags]}.
Prints what it did: "aircon device off", "aircon set 80 = 28.00".

usage: python3 aircon.py LINK=ADR[:MAP.json]
"""
from ptyserve import load_json, serve, main_args


def checksum(text):
    return "%04X" % (-sum(text.encode("ascii")) & 0xFFFF)


def length(info):
    n = len(info)
    return "%X%03X" % (-((n >> 8 & 0xF) + (n >> 4 & 0xF) + (n & 0xF)) & 0xF, n)


def say(text):
    print("aircon " + text, flush=True)


def aircon(adr, path):
    state = {"device": True, "cooling": True, "heating": False}
    names = {"1": "device", "2": "cooling", "3": "heating"}
    settings = {}

    def reply(cid1, rtn, info=""):
        body = "20" + adr + cid1 + rtn + length(info) + info
        return ("~" + body + checksum(body) + "\r").encode("ascii")

    def handle(request):
        if len(request) < 18 or request[:1] != b"~" or request[-1:] != b"\r":
            return None
        c = request[1:-1].decode("ascii", "replace")
        if c[2:4] != adr:
            return None
        cid1, cid2, info = c[4:6], c[6:8], c[12:-4]
        if checksum(c[:-4]) != c[-4:]:
            return reply(cid1, "02")
        if c[8:12] != length(info):
            return reply(cid1, "03")
        data = load_json(path) if path else {}
        if cid2 == "43":
            flags = [state["device"], state["device"], state["cooling"], state["heating"]]
            return reply(cid1, "00", "00" + "".join("01" if f else "00" for f in flags))
        if cid2 == "42":
            values = data.get("analog", [0, 0, 0, 0])
            return reply(cid1, "00", "00" + "".join("%04X" % int(round(v * 100)) for v in values))
        if cid2 == "44":
            alarms = data.get("alarms", [0] * 7)
            return reply(cid1, "00", "00" + "".join("%02X" % a for a in alarms))
        if cid2 == "45" and len(info) == 2 and info[0] in names and info[1] in "0F":
            state[names[info[0]]] = info[1] == "0"
            say("%s %s" % (names[info[0]], "on" if info[1] == "0" else "off"))
            return reply(cid1, "00")
        if cid2 == "49":
            if len(info) != 6 or any(ch not in "0123456789ABCDEF" for ch in info):
                return reply(cid1, "06")
            settings[info[:2]] = int(info[2:], 16) / 100.0
            say("set %s = %.2f" % (info[:2], settings[info[:2]]))
            return reply(cid1, "00")
        return reply(cid1, "04")

    return handle


if __name__ == "__main__":
    devices = {}
    for link, spec in main_args():
        adr, _, path = spec.partition(":")
        devices[link] = aircon(adr, path)
    serve(devices)
