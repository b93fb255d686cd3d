#!/usr/bin/env python3
"""Stand-in for extract-xiso (Xbox XDVDFS images), for machines without it.

-x IN -d OUTDIR lists and extracts the files of the XDVDFS volume ("MICROSOFT*XBOX*MEDIA")
in IN; -r IN cuts IN down to its XDVDFS partition in place, dropping what lies before it.
Usage: extract-xiso -x IN -d OUTDIR | extract-xiso -r IN
"""
import os
import struct
import sys

SECTOR = 2048
MAGIC = b"MICROSOFT*XBOX*MEDIA"
# Where the game partition starts: a plain XISO, then the known layouts of full disc images.
PARTITION_OFFSETS = (0, 0x2080000, 0xFD90000, 0x18300000)


def find_partition(f):
    size = f.seek(0, os.SEEK_END)
    for offset in PARTITION_OFFSETS:
        if offset + 32 * SECTOR + len(MAGIC) > size:
            continue
        f.seek(offset + 32 * SECTOR)
        if f.read(len(MAGIC)) == MAGIC:
            return offset
    raise ValueError("no XDVDFS volume found")


def walk(f, base, sector, size, path, out):
    """Visits a directory's entry tree: left subtree, the entry, right subtree."""
    if size == 0:
        return
    f.seek(base + sector * SECTOR)
    table = f.read(size)

    def visit(pos):
        if pos + 14 > len(table):
            return
        left, right, start, length, attributes, name_len = struct.unpack_from("<HHIIBB", table, pos)
        if left == 0xFFFF:
            return
        if left:
            visit(left * 4)
        name = table[pos + 14:pos + 14 + name_len].decode("latin-1")
        target = os.path.join(path, name)
        if attributes & 0x10:
            out.append((target, None, None))
            walk(f, base, start, length, target, out)
        else:
            out.append((target, start, length))
        if right:
            visit(right * 4)

    visit(0)


def extract(image, outdir):
    with open(image, "rb") as f:
        base = find_partition(f)
        f.seek(base + 32 * SECTOR + len(MAGIC))
        root_sector, root_size = struct.unpack("<II", f.read(8))
        entries = []
        walk(f, base, root_sector, root_size, outdir, entries)
        os.makedirs(outdir, exist_ok=True)
        for target, start, length in entries:
            if start is None:
                os.makedirs(target, exist_ok=True)
                continue
            f.seek(base + start * SECTOR)
            with open(target, "wb") as dst:
                dst.write(f.read(length))
            print(f"{target} ({length} bytes)")
    print(f"extracted {sum(1 for e in entries if e[1] is not None)} files to {outdir}")


def rewrite(image):
    with open(image, "r+b") as f:
        base = find_partition(f)
        if base == 0:
            print(f"{image} is already an XDVDFS image")
            return
        size = f.seek(0, os.SEEK_END)
        read, write = base, 0
        while read < size:
            f.seek(read)
            block = f.read(1 << 20)
            f.seek(write)
            f.write(block)
            read += len(block)
            write += len(block)
        f.truncate(write)
    print(f"rewrote {image} as an XDVDFS image ({write} bytes)")


def main(argv):
    args = argv[1:]
    try:
        if len(args) == 2 and args[0] == "-r":
            rewrite(args[1])
        elif len(args) == 4 and args[0] == "-x" and args[2] == "-d":
            extract(args[1], args[3])
        else:
            print("usage: extract-xiso -x IN -d OUTDIR | extract-xiso -r IN", file=sys.stderr)
            return 1
    except (OSError, ValueError, struct.error) as error:
        print(f"extract-xiso: {error}", file=sys.stderr)
        return 1
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
