#!/usr/bin/env python3
"""Stand-in for the ecm and unecm tools (ECM: Error Code Modeler), for machines without them.

Linked as ecm.exe it encodes IN into the ECM container OUT; linked as unecm.exe it decodes IN
back to OUT. It writes raw (type 0) records only, which keep every byte as it is, and the
trailing EDC over the decoded data. unecm decodes those and refuses the sector record types
(1 to 3) of the real tool with a message and a non-zero exit.
Usage: ecm IN OUT | unecm IN OUT
"""
import os
import struct
import sys

MAGIC = b"ECM\x00"
CHUNK = 1 << 20


def _edc_table():
    table = []
    for i in range(256):
        edc = i
        for _ in range(8):
            edc = (edc >> 1) ^ (0xD8018001 if edc & 1 else 0)
        table.append(edc)
    return table


EDC_TABLE = _edc_table()


def edc(data, value=0):
    """The CD sector EDC, continued from value."""
    for b in data:
        value = (value >> 8) ^ EDC_TABLE[(value ^ b) & 0xFF]
    return value


def type_count(kind, count):
    """A record header: two type bits, then count - 1 in 5 bits and 7-bit groups."""
    count = (count - 1) & 0xFFFFFFFF
    out = bytearray([((count >= 32) << 7) | ((count & 31) << 2) | kind])
    count >>= 5
    while count:
        out.append(((count >= 128) << 7) | (count & 127))
        count >>= 7
    return bytes(out)


def encode(src, dst):
    value = 0
    dst.write(MAGIC)
    while True:
        block = src.read(CHUNK)
        if not block:
            break
        dst.write(type_count(0, len(block)))
        dst.write(block)
        value = edc(block, value)
    dst.write(type_count(0, 0))  # count - 1 = 0xFFFFFFFF ends the records
    dst.write(struct.pack("<I", value))


def decode(src, dst):
    if src.read(4) != MAGIC:
        raise ValueError("not an ECM file")
    value = 0
    while True:
        c = src.read(1)
        if not c:
            raise ValueError("unexpected end of file")
        c = c[0]
        kind, count, bits = c & 3, (c >> 2) & 31, 5
        while c & 0x80:
            more = src.read(1)
            if not more:
                raise ValueError("unexpected end of file")
            c = more[0]
            count |= (c & 127) << bits
            bits += 7
        if count == 0xFFFFFFFF:
            break
        if kind != 0:
            raise ValueError(f"record type {kind} is not supported by this stand-in")
        count += 1
        while count:
            block = src.read(min(count, CHUNK))
            if not block:
                raise ValueError("unexpected end of file")
            dst.write(block)
            value = edc(block, value)
            count -= len(block)
    stored = src.read(4)
    if len(stored) != 4 or struct.unpack("<I", stored)[0] != value:
        raise ValueError("EDC mismatch: the decoded data is damaged")


def main(argv):
    name = os.path.basename(argv[0]).lower().removesuffix(".exe").removesuffix(".py")
    if len(argv) != 3:
        print(f"usage: {name} IN OUT", file=sys.stderr)
        return 1
    try:
        with open(argv[1], "rb") as src, open(argv[2], "wb") as dst:
            (decode if name == "unecm" else encode)(src, dst)
    except (OSError, ValueError) as error:
        print(f"{name}: {error}", file=sys.stderr)
        return 1
    print(f"{name}: wrote {argv[2]}")
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
