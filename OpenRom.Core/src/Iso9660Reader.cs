/*
 * Reads files from the root directory of an ISO9660 image stored as raw 2352-byte sectors.
 * ReadRootDir checks the primary volume descriptor, finds the root directory extent from the
 * record embedded in it and passes that extent to ParseDirRecords. ParseDirRecords returns the
 * plain files keyed by name in on-disc order. ReadIsoFile then fetches one file's bytes by the LBA
 * and size from such an entry. Both paths use ReadPayload, which reduces each raw sector to its
 * 2048 data bytes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OpenRom.Core;

public sealed record IsoDirEntry(string FileName, int Lba, int Size);

public static class Iso9660Reader
{
    public const int SectorRaw = 2352;
    public const int SectorData = 2048;
    public const int DataOffset = 16; // 16-byte raw BIN header

    public static OrderedDictionary<string, IsoDirEntry> ReadRootDir(string binFile)
    {
        using var fs = File.OpenRead(binFile);

        // Read Primary Volume Descriptor at LBA 16
        var pvd = ReadPayload(fs, DataOffset, 1);

        // Descriptor type 1 followed by the CD001 identifier.
        if (pvd[0] != 0x01 || !pvd.AsSpan(1, 5).SequenceEqual("CD001"u8))
        {
            throw new InvalidDataException("Not a valid ISO9660 image (missing CD001 PVD at LBA 16).");
        }

        // Root Directory Record starts at byte 156 (0x9C)
        var rootLba = ReadInt32(pvd.AsSpan(156, 34), 2);
        var rootLen = ReadInt32(pvd.AsSpan(156, 34), 10);

        // Rounds up to whole sectors: a root length of 2049 needs 2 sectors.
        int rootSectors = (rootLen + SectorData - 1) / SectorData;
        var rootPayload = ReadPayload(fs, rootLba, rootSectors);

        return ParseDirRecords(rootPayload.AsSpan(0, Math.Clamp(rootLen, 0, rootPayload.Length)));
    }

    public static byte[] ReadIsoFile(string binFile, int lba, int size)
    {
        using var fs = File.OpenRead(binFile);

        int nSectors = (size + SectorData - 1) / SectorData;
        var data = ReadPayload(fs, lba, nSectors);

        // Trims the sector padding: a size of 5000 reads 3 sectors (6144 bytes) and returns the
        // first 5000. A negative size yields an empty array.
        return data[..Math.Clamp(size, 0, data.Length)];
    }

    private static byte[] ReadPayload(FileStream fs, int lba, int nSectors)
    {
        var result = new byte[nSectors * SectorData];
        var raw = new byte[SectorRaw];

        for (int i = 0; i < nSectors; i++)
        {
            // Example: LBA 20 starts at byte 20 * 2352 = 47040 in the raw file.
            long rawPos = ((long)lba + i) * SectorRaw;
            // Sectors beyond the end of the file stay zero-filled in result, so the returned array
            // always has nSectors * 2048 bytes.
            if (rawPos >= fs.Length) break;

            fs.Position = rawPos;
            if (fs.ReadAtLeast(raw, SectorRaw, throwOnEndOfStream: false) < SectorRaw)
            {
                break;
            }

            // Data payload starts after the 16-byte raw sync and header
            raw.AsSpan(DataOffset, SectorData).CopyTo(result.AsSpan(i * SectorData));
        }

        return result;
    }

    private static OrderedDictionary<string, IsoDirEntry> ParseDirRecords(ReadOnlySpan<byte> buf)
    {
        var dict = new OrderedDictionary<string, IsoDirEntry>();
        int i = 0;

        while (i < buf.Length)
        {
            int recLen = buf[i];
            // A zero length byte is padding. Records never cross a sector boundary, so parsing
            // resumes at the next 2048-byte boundary.
            if (recLen == 0)
            {
                // Skip to next 2048-byte boundary
                int nextBoundary = ((i / SectorData) + 1) * SectorData;
                if (nextBoundary >= buf.Length) break;
                i = nextBoundary;
                continue;
            }

            if (i + recLen > buf.Length) break;

            var record = buf.Slice(i, recLen);
            i += recLen;

            if (record.Length < 33) continue;

            int nameLen = record[32];
            if (33 + nameLen > record.Length) continue;

            var nameBytes = record.Slice(33, nameLen);

            // Skip "." and ".." entries
            if (nameLen == 1 && (nameBytes[0] == 0x00 || nameBytes[0] == 0x01))
                continue;

            // Bit 1 of the flags byte marks a directory.
            bool isDir = (record[25] & 0x02) != 0;
            if (isDir) continue; // Only files in the root dir are listed

            // Drops the version suffix after ';', so "DATA.BIN;1" is keyed as "DATA.BIN".
            var rawName = Encoding.UTF8.GetString(nameBytes).Split(';')[0];
            int lba = ReadInt32(record, 2);
            int size = ReadInt32(record, 10);

            // A repeated name overwrites the earlier entry.
            dict[rawName] = new IsoDirEntry(rawName, lba, size);
        }

        return dict;
    }

    private static int ReadInt32(ReadOnlySpan<byte> bytes, int offset)
    {
        return BinaryPrimitives.ReadInt32LittleEndian(bytes[offset..]);
    }
}
