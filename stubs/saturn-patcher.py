#!/usr/bin/env python3
"""Stand-in for saturn-patcher (Sega Saturn .ssp patches), for machines without it.

Reads the SSP zip (NAME._DFR bsdiff patches, changes.md5, version.txt), checks the MD5 of each
original file, applies its BSDIFF40 patch to the file NAME found in the ISO9660 root directory of
the raw 2352-byte-sector BIN, writes the result back into the user data of those sectors, and
prints the BIN path. The BIN is patched in place.
Usage: saturn-patcher SSP BIN
"""
import bz2
import hashlib
import struct
import sys
import zipfile

RAW, DATA, USER = 2352, 2048, 16


def offtin(raw):
    """A bsdiff number: 63-bit magnitude, little-endian, sign in the top bit."""
    value = struct.unpack("<Q", raw)[0]
    return -(value & 0x7FFFFFFFFFFFFFFF) if value >> 63 else value


def bspatch(old, patch):
    if patch[:8] != b"BSDIFF40":
        raise ValueError("not a BSDIFF40 patch")
    ctrl_len, diff_len, new_size = (offtin(patch[i:i + 8]) for i in (8, 16, 24))
    ctrl = bz2.decompress(patch[32:32 + ctrl_len])
    diff = bz2.decompress(patch[32 + ctrl_len:32 + ctrl_len + diff_len])
    extra = bz2.decompress(patch[32 + ctrl_len + diff_len:])
    new = bytearray(new_size)
    new_pos = old_pos = diff_pos = extra_pos = 0
    for i in range(0, len(ctrl), 24):
        add, copy, seek = (offtin(ctrl[i + j:i + j + 8]) for j in (0, 8, 16))
        if new_pos + add > new_size or new_pos + add + copy > new_size:
            raise ValueError("corrupt patch")
        for k in range(add):
            o = old_pos + k
            new[new_pos + k] = (diff[diff_pos + k] + (old[o] if 0 <= o < len(old) else 0)) & 0xFF
        new_pos, old_pos, diff_pos = new_pos + add, old_pos + add, diff_pos + add
        new[new_pos:new_pos + copy] = extra[extra_pos:extra_pos + copy]
        new_pos, extra_pos = new_pos + copy, extra_pos + copy
        old_pos += seek
    return bytes(new)


def read_sectors(f, lba, count):
    out = bytearray()
    for i in range(count):
        f.seek((lba + i) * RAW + USER)
        out += f.read(DATA).ljust(DATA, b"\0")
    return out


def root_files(f):
    pvd = read_sectors(f, 16, 1)
    if pvd[0] != 1 or pvd[1:6] != b"CD001":
        raise ValueError("no ISO9660 volume in the BIN")
    lba, size = struct.unpack_from("<I", pvd, 158)[0], struct.unpack_from("<I", pvd, 166)[0]
    table = read_sectors(f, lba, (size + DATA - 1) // DATA)[:size]
    files, pos = {}, 0
    while pos < len(table):
        length = table[pos]
        if length == 0:  # padding up to the next sector
            pos = (pos // DATA + 1) * DATA
            continue
        record = table[pos:pos + length]
        pos += length
        name = record[33:33 + record[32]]
        if record[25] & 2 or name in (b"\0", b"\1"):
            continue
        files[name.decode("latin-1").split(";")[0]] = (struct.unpack_from("<I", record, 2)[0], struct.unpack_from("<I", record, 10)[0])
    return files


def main(argv):
    if len(argv) != 3:
        print("usage: saturn-patcher SSP BIN", file=sys.stderr)
        return 1
    ssp, bin_path = argv[1], argv[2]
    try:
        with zipfile.ZipFile(ssp) as archive, open(bin_path, "r+b") as f:
            expected = {}
            for line in archive.read("changes.md5").decode("utf-8").splitlines():
                if ": " in line:
                    name, digest = line.rsplit(": ", 1)
                    expected[name] = digest.strip().lower()
            files = root_files(f)
            for entry in archive.namelist():
                if not entry.endswith("._DFR"):
                    continue
                name = entry[:-len("._DFR")]
                if name not in files:
                    raise ValueError(f"{name} is not in the BIN's root directory")
                lba, size = files[name]
                original = bytes(read_sectors(f, lba, (size + DATA - 1) // DATA)[:size])
                if hashlib.md5(original).hexdigest() != expected.get(name):
                    raise ValueError(f"{name}: MD5 does not match the original this patch was made for")
                patched = bspatch(original, archive.read(entry))
                if len(patched) != size:
                    raise ValueError(f"{name}: patched size differs from the original")
                for i in range(0, size, DATA):
                    f.seek((lba + i // DATA) * RAW + USER)
                    f.write(patched[i:i + DATA])
    except (OSError, ValueError, KeyError, zipfile.BadZipFile, struct.error) as error:
        print(f"saturn-patcher: {error}", file=sys.stderr)
        return 1
    print(bin_path)
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
