# Stands in for a USB-serial adapter and its board: a pseudo-terminal linked at LINK that echoes
# (mode echo) or answers STK500 v1 as an ATmega328P Arduino bootloader (mode stk500).
import os
import signal
import sys
import tty

INSYNC, OK, NOSYNC, CRC_EOP = 0x14, 0x10, 0x15, 0x20
PARAMS = {0x30: 0, 0x42: 20, 0x50: 0, 0x51: 0, 0x55: 2, 0x64: 3, 0x74: 3, 0x75: 0}

mode, link = sys.argv[1], sys.argv[2]
flash_path = sys.argv[3] if len(sys.argv) > 3 else os.devnull
signature = bytes.fromhex(sys.argv[4] if len(sys.argv) > 4 else "1e950f")
flash = bytearray(b"\xff" * 32768)
address = 0


def save():
    with open(flash_path, "wb") as f:
        f.write(flash)


def stop(signum, frame):
    if os.path.islink(link):
        os.remove(link)
    sys.exit(0)


def read_bytes(fd):
    while True:
        for b in os.read(fd, 4096):
            yield b


def answer(command, args, read):
    global address
    data = b""
    if command == 0x64:
        page = bytes(next(read) for _ in range(args[0] << 8 | args[1]))
    if next(read) != CRC_EOP:
        return None
    if command == 0x55:
        address = (args[0] | args[1] << 8) * 2
    elif command == 0x64:
        flash[address:address + len(page)] = page
        save()
    elif command == 0x74:
        data = bytes(flash[address:address + (args[0] << 8 | args[1])])
    elif command == 0x75:
        data = signature
    return data


master, device = os.openpty()
tty.setraw(device)
save()
signal.signal(signal.SIGTERM, stop)
signal.signal(signal.SIGINT, stop)
if os.path.lexists(link):
    os.remove(link)
os.symlink(os.ttyname(device), link)

if mode == "echo":
    while True:
        os.write(master, os.read(master, 4096))
read = read_bytes(master)
for command in read:
    data = None
    if command in PARAMS:
        args = [next(read) for _ in range(PARAMS[command])]
        data = answer(command, args, read)
    os.write(master, bytes([NOSYNC]) if data is None else bytes([INSYNC]) + data + bytes([OK]))
