/*
 * Reads a .gdi track list into GdiTrack records, resolving each track file against the .gdi's
 * directory and noting its size. ParseGdi is the single parser. FindFor runs it over every .gdi
 * beside a track file to find the sheet that lists that file. ExtractIpBinFromGdi runs it to pick
 * a data track and read 2048 bytes from that track's start. Malformed lines are dropped rather
 * than reported, so callers get whichever tracks could be parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace OpenRom.Core;

/// <summary>
/// One parsed track line; FileName holds the resolved path, and FileSize is 0 when that file did
/// not exist at parse time.
/// </summary>
public sealed class GdiTrack
{
    public required int Number { get; init; }
    public required int Lba { get; init; }
    public required int TrackType { get; init; }   // 4 = data, else audio
    public required int SectorSize { get; init; }  // 2352 or 2048
    public required string FileName { get; init; } // full path
    public required long FileSize { get; init; }

    public bool IsData => TrackType == 4;

    /// <summary>
    /// Builds a serializable view in which the path is cut to its file name and the numeric type
    /// becomes "Data" or "Audio".
    /// </summary>
    public Dictionary<string, object?> ToJson() => new()
    {
        ["number"] = Number,
        ["lba"] = Lba,
        ["type"] = IsData ? "Data" : "Audio",
        ["sector_size"] = SectorSize,
        ["filename"] = Path.GetFileName(FileName),
        ["filesize"] = FileSize,
    };
}

public static class GdiReader
{
    private static readonly char[] Whitespace = { ' ', '\t' };

    public static List<GdiTrack> ParseGdi(string gdiPath)
    {
        if (!File.Exists(gdiPath))
            throw new FileNotFoundException($"GDI file not found: {gdiPath}", gdiPath);

        string gdiDir = Internal.PathUtil.DirName(gdiPath);
        var tracks = new List<GdiTrack>();

        // Blank lines are filtered before Skip(1), so the first non-blank line is the one dropped
        // as the count, even when blank lines come before it.
        var lines = File.ReadLines(gdiPath)
            .Where(l => l.Trim().Length > 0)
            .Skip(1);                                                  // drop track count

        foreach (string line in lines)
        {
            var parts = line.Trim().Split(Whitespace,
                StringSplitOptions.RemoveEmptyEntries);
            // Lines with fewer than five tokens or a non-integer in the first four are skipped,
            // not treated as errors. The fifth token is the file name; a quoted one runs to its
            // closing quote, spaces included.
            if (parts.Length < 5)
                continue;
            if (!TryParseInt(parts[0], out int num)
                || !TryParseInt(parts[1], out int lba)
                || !TryParseInt(parts[2], out int ttype)
                || !TryParseInt(parts[3], out int sectorSize))
                continue;

            string fname = parts[4];
            // Split cuts a quoted name at its spaces, so for a quoted token the span from the
            // first such quote in the line to the next one is taken, quotes included; without a
            // closing quote the single token stays.
            if (fname[0] is '"' or '\'')
            {
                int open = line.IndexOf(fname[0]);
                int close = line.IndexOf(fname[0], open + 1);
                if (close > open)
                    fname = line[open..(close + 1)];
            }
            // Strips one matching pair of outer quotes, so "a b" becomes a b; a name of one
            // character is kept as it is.
            if (fname.Length >= 2
                && ((fname[0] == '"' && fname[^1] == '"')
                    || (fname[0] == '\'' && fname[^1] == '\'')))
                fname = fname[1..^1];

            // An exception while resolving or sizing the file drops only this line.
            try
            {
                string fullPath = Path.Combine(gdiDir, fname);
                tracks.Add(new GdiTrack
                {
                    Number = num,
                    Lba = lba,
                    TrackType = ttype,
                    SectorSize = sectorSize,
                    FileName = fullPath,
                    FileSize = File.Exists(fullPath) ? new FileInfo(fullPath).Length : 0,
                });
            }
            catch
            {
                // skip invalid lines
            }
        }

        return tracks;
    }

    /// <summary>The .gdi in the same directory whose tracks name this file, or null.</summary>
    public static string? FindFor(string trackPath)
    {
        try
        {
            string track = Path.GetFullPath(trackPath);
            return Directory.EnumerateFiles(Path.GetDirectoryName(track)!, "*.gdi")
                .FirstOrDefault(gdi => ParseGdi(gdi).Any(t =>
                    string.Equals(t.FileName, track, StringComparison.OrdinalIgnoreCase)));
        }
        catch
        {
            return null;
        }
    }

    private static bool TryParseInt(string text, out int value) =>
        int.TryParse(text, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out value);

    public static byte[] ExtractIpBinFromGdi(string gdiPath)
    {
        var dataTracks = ParseGdi(gdiPath).Where(t => t.IsData).ToList();
        if (dataTracks.Count == 0)
            throw new InvalidDataException("No data tracks found in GDI.");

        // Prefers the first listed data track whose LBA is at least 45000, otherwise the first
        // data track in the list.
        var track = dataTracks.FirstOrDefault(t => t.Lba >= 45000) ?? dataTracks[0];

        if (!File.Exists(track.FileName))
            throw new FileNotFoundException($"Track file not found: {track.FileName}",
                track.FileName);

        using var fs = File.OpenRead(track.FileName);
        // For 2352-byte sectors the slice drops the first 16 and last 288 bytes of the first
        // sector, keeping 2352 - 16 - 288 = 2048; any other sector size is read as 2048 bytes
        // straight from the start.
        if (track.SectorSize == 2352)
        {
            byte[] buffer = new byte[2352];
            if (fs.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false) < buffer.Length)
                throw new InvalidDataException("Track file too small to read sector.");
            return buffer[16..^288];   // IP.BIN: bytes 16..2064
        }

        byte[] raw = new byte[2048];
        if (fs.ReadAtLeast(raw, raw.Length, throwOnEndOfStream: false) < raw.Length)
            throw new InvalidDataException("Track file too small to read 2048 bytes.");
        return raw;
    }
}
