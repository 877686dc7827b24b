#!/usr/bin/env python3
"""Stand-in for the RRU9816 UHF reader, not the device: a pseudo-terminal linked at PORT
that answers the frames src/GardeLia/RFID/RRU9816.cs sends, for the tags named on the
command line (EPC as hex), each with a reserved memory bank that starts zeroed.

Usage: python3 stubs/rru9816.py PORT EPC [EPC ...]   (PORT such as /dev/ttyUSB9), run inside
stubs/serial-port.sh, which lists the port for .NET and removes the link when done.
Frames are [Len, Adr, Cmd, data..., CRC], answers [Len, Adr, Cmd, Status, data..., CRC], each
sent in two pieces a moment apart, as a serial line delivers it over time.
"""
import os
import sys
import time
import tty

RESERVED_WORDS = 4


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0x8408 if crc & 1 else crc >> 1
    return crc


def frame(cmd, status, data=b""):
    body = bytes([len(data) + 5, 0x00, cmd, status]) + bytes(data)
    crc = crc16(body)
    return body + bytes([crc & 0xFF, crc >> 8])


class Reader:
    def __init__(self, epcs):
        self.tags = {bytes.fromhex(epc): bytearray(RESERVED_WORDS * 2) for epc in epcs}

    def answer(self, cmd, data):
        if cmd == 0x01:
            found = b"".join(bytes([len(epc)]) + epc + b"\x40" for epc in self.tags)
            return frame(cmd, 0x01, bytes([0x01, len(self.tags)]) + found)
        if cmd == 0x02:
            return self.read(data)
        if cmd == 0x03:
            return self.write(data)
        return frame(cmd, 0xFE)

    def bank(self, data, at):
        """The reserved memory, word pointer and the rest of a frame whose EPC length stands at data[at]."""
        epc_len = data[at] * 2
        epc = bytes(data[at + 1:at + 1 + epc_len])
        mem, pointer = data[at + 1 + epc_len], data[at + 2 + epc_len]
        if epc not in self.tags or mem != 0:
            return None, 0, b""
        return self.tags[epc], pointer * 2, data[at + 3 + epc_len:]

    def read(self, data):
        memory, start, rest = self.bank(data, 0)
        count = rest[0] * 2 if rest else 0
        if memory is None or start + count > len(memory):
            return frame(0x02, 0xFC)
        return frame(0x02, 0x00, memory[start:start + count])

    def write(self, data):
        memory, start, rest = self.bank(data, 1)
        count = data[0] * 2
        if memory is None or start + count > len(memory):
            return frame(0x03, 0xFC)
        memory[start:start + count] = rest[:count]
        return frame(0x03, 0x00)


def serve(port, epcs):
    reader = Reader(epcs)
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    pending = b""
    while True:
        pending += os.read(master, 256)
        while pending and len(pending) > pending[0]:
            request, pending = pending[:pending[0] + 1], pending[pending[0] + 1:]
            if crc16(request[:-2]) == request[-2] | request[-1] << 8:
                answer = reader.answer(request[2], request[3:-2])
                os.write(master, answer[:len(answer) // 2])
                time.sleep(0.02)
                os.write(master, answer[len(answer) // 2:])


if __name__ == "__main__":
    if len(sys.argv) < 3:
        sys.exit("usage: rru9816.py PORT EPC [EPC ...]")
    serve(sys.argv[1], sys.argv[2:])
