"""Stand-in for the environmental platform (HJ 212 data centre) that the station uploads to.

The station is a TCP client (SocketThread/SocketClient); TB_UploadServerConfig points it here
(ServerIP 127.0.0.1, ServerPort = the port below).

Usage: python3 stubs/hj212platform.py PORT      (PORT 0 takes a free port)
  prints `ready PORT` once listening on 127.0.0.1:PORT;
  every frame received is checked (##, 4-digit GBK length of DATA, HJ 212 CRC of DATA) and printed
  as `< DATA`, or `bad <frame>` when a check fails;
  every line read on standard input is the DATA of a command (QN=..;ST=..;CN=..;PW=..;MN=..;Flag=..;CP=&&..&&):
  it is framed as ##LLLL DATA CCCC\r\n, sent on the newest connection (one frame per write, with a pause,
  since the station reads one frame per receive) and printed as `> DATA`. End of input ends the stand-in.
"""
import socket
import sys
import threading
import time

lock = threading.Lock()
conns = []


def say(line):
    with lock:
        print(line, flush=True)


def crc212(data):
    """HJ 212-2017 CRC: init 0xFFFF; per byte crc = (crc >> 8) ^ b, then 8 shifts with 0xA001."""
    crc = 0xFFFF
    for b in data:
        crc = (crc >> 8) ^ b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return "%04X" % crc


def frame(text):
    data = text.encode("gbk")
    return b"##" + b"%04d" % len(data) + data + crc212(data).encode() + b"\r\n"


def check(raw):
    """Returns DATA of a well-formed frame (without \r\n), or None."""
    if len(raw) < 10 or not raw.startswith(b"##") or not raw[2:6].isdigit():
        return None
    data, crc = raw[6:-4], raw[-4:].decode("ascii", "replace")
    if int(raw[2:6]) != len(data) or crc212(data) != crc:
        return None
    return data.decode("gbk")


def serve(conn):
    buf = b""
    while True:
        try:
            chunk = conn.recv(4096)
        except OSError:
            break
        if not chunk:
            break
        buf += chunk
        while b"\r\n" in buf:
            raw, buf = buf.split(b"\r\n", 1)
            data = check(raw)
            say("< " + data if data is not None else "bad " + raw.decode("gbk", "replace"))
    conn.close()


def accept(server):
    while True:
        conn, _ = server.accept()
        with lock:
            conns.append(conn)
        threading.Thread(target=serve, args=(conn,), daemon=True).start()


def main():
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", int(sys.argv[1])))
    server.listen(16)
    threading.Thread(target=accept, args=(server,), daemon=True).start()
    say("ready %d" % server.getsockname()[1])
    for line in sys.stdin:
        text = line.strip()
        if not text:
            continue
        for _ in range(200):
            if conns:
                break
            time.sleep(0.05)
        with lock:
            conn = conns[-1] if conns else None
        try:
            conn.sendall(frame(text))
            say("> " + text)
        except (OSError, AttributeError) as e:
            say("unsent %s %s" % (e, text))
        time.sleep(0.3)


if __name__ == "__main__":
    main()
