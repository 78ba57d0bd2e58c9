#!/usr/bin/env python3
# STAND-IN for the DorroLix token server's remote commands (tests and local runs only): sshd runs
# it as the forced command of every device key, as `tokenserver.py STATE_FILE`, with the client's
# command in SSH_ORIGINAL_COMMAND.
#   status  prints the state file: {"tokens":[{"slot","name","state":{remote_use, automatic_uses,
#           manual_until, error, usb_busid, maintenance}}]}
#   usbip   answers one USB/IP OP_REQ_IMPORT with OP_REP_IMPORT (status 0 and the device record for
#           a usb_busid of the list, status 1 otherwise), then echoes every later byte until EOF.
import json, os, struct, sys

VERSION, REQ_IMPORT, REP_IMPORT = 0x0111, 0x8003, 0x0003


def read(count):
    data = b""
    while len(data) < count:
        chunk = os.read(0, count - len(data))
        if not chunk:
            return None
        data += chunk
    return data


def write(data):
    while data:
        data = data[os.write(1, data):]


def usbip(tokens):
    header = read(40)
    if header is None:
        return 0
    version, code, _ = struct.unpack(">HHI", header[:8])
    busid = header[8:40].split(b"\0")[0].decode("ascii", "replace")
    if version != VERSION or code != REQ_IMPORT:
        sys.stderr.write("usbip: ожидался OP_REQ_IMPORT\n")
        return 1
    known = [t for t in tokens if (t.get("state") or {}).get("usb_busid") == busid]
    if not known:
        write(struct.pack(">HHI", VERSION, REP_IMPORT, 1))
        sys.stderr.write("usbip: на сервере нет устройства %s\n" % busid)
        return 1
    bus, dev = (int(x) if x.isdigit() else 1 for x in (busid.split("-") + ["1"])[:2])
    device = struct.pack(">256s32sIIIHHHBBBBBB", ("/sys/devices/stub/usb%d/%s" % (bus, busid)).encode(), busid.encode(),
                         bus, dev, 2, 0x0a89, 0x0030, 0x0100, 0, 0, 0, 1, 1, 1)
    write(struct.pack(">HHI", VERSION, REP_IMPORT, 0) + device)
    while True:
        chunk = os.read(0, 65536)
        if not chunk:
            return 0
        write(chunk)


def main():
    with open(sys.argv[1], encoding="utf-8") as source:
        state = json.load(source)
    command = os.environ.get("SSH_ORIGINAL_COMMAND", "").strip()
    if command == "status":
        write(json.dumps(state, ensure_ascii=False).encode("utf-8") + b"\n")
        return 0
    if command == "usbip":
        return usbip(state.get("tokens", []))
    sys.stderr.write("Неизвестная команда: %s\n" % command)
    return 2


sys.exit(main())
