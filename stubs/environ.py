"""Stand-in for the environment sensors on the port the setting EnvironSerialPort names, told apart by slave address:
the 4-20 mA A/D module (fc 03, one register per channel, slave AnalogToDigitalAddress) and the power meter
(fc 04, two registers holding a big-endian IEEE float, slave MeterAddress).
Being a plain Modbus RTU slave it also answers register writes (fc 06 echoed, fc 10 with the standard reply), so it can
stand in for any Modbus instrument whose start frame only needs answering.

Map (JSON, re-read on each request): {"SLAVE": {"REGISTER": value}}; fc 03 answers each register as a 16-bit value,
fc 04 answers the float stored at the register. Slaves not in the map, and frames with a bad CRC, get no answer.
Prints what it did: "environ slave 3 fc 03 register 0 = 32768".

usage: python3 environ.py LINK=MAP.json [LINK=MAP.json ...]
"""
import struct

from ptyserve import crc_ok, with_crc, load_json, serve, main_args


def slaves(path):
    def handle(request):
        if not crc_ok(request) or len(request) < 8:
            return None
        slave = load_json(path).get(str(request[0]))
        if slave is None:
            return None
        address, fc = request[0], request[1]
        register = int.from_bytes(request[2:4], "big")
        count = int.from_bytes(request[4:6], "big")
        if fc == 0x03:
            values = [int(slave.get(str(register + i), 0)) & 0xFFFF for i in range(count)]
            print("environ slave %d fc 03 register %d = %s" % (address, register, values), flush=True)
            data = b"".join(v.to_bytes(2, "big") for v in values)
            return with_crc(bytes([address, fc, len(data)]) + data)
        if fc == 0x04:
            values = [float(slave.get(str(register + i), 0)) for i in range(0, count, 2)]
            print("environ slave %d fc 04 register %d = %s" % (address, register, values), flush=True)
            data = b"".join(struct.pack(">f", v) for v in values)
            return with_crc(bytes([address, fc, len(data)]) + data)
        if fc == 0x06:
            print("environ slave %d fc 06 register %d <- %d" % (address, register, count), flush=True)
            return request
        if fc == 0x10:
            print("environ slave %d fc 10 register %d <- %s" % (address, register, request[7:-2].hex(" ")), flush=True)
            return with_crc(request[:6])
        return with_crc([address, fc | 0x80, 0x01])

    return handle


if __name__ == "__main__":
    serve({link: slaves(path) for link, path in main_args()})
