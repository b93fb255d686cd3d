/*
 * Reads, edits and writes a 2048-byte Dreamcast IP.BIN header as named fixed-width text fields.
 * Parse requires SEGA in the first 16 bytes, decodes each entry of Fields into an IpBinData and
 * derives Regions from region_code. The Set helpers change that same object and return it. Write
 * lays the fields onto a copy of Raw, space-padded, then rewrites region_code from Regions when
 * set, so Regions overrides an edited region_code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace OpenRom.Core;

/// <param name="Offset">Byte offset within the 2048-byte IP.BIN header.</param>
/// <param name="Length">Number of bytes in the field.</param>
/// <param name="Name">Canonical field name.</param>
public sealed record IpBinField(int Offset, int Length, string Name);

public sealed class IpBinData
{
    /// <summary>
    /// Ordered mapping from field names to their string values (trimmed of
    /// trailing whitespace).
    /// </summary>
    public OrderedDictionary<string, string> Fields { get; } =
        new OrderedDictionary<string, string>();

    /// <summary>The raw 2048 bytes of the parsed header.</summary>
    public required byte[] Raw { get; init; }

    /// <summary>Source file path, if any.</summary>
    public required string Path { get; init; }

    /// <summary>Region name(s) derived from <see cref="Fields"/>["region_code"].</summary>
    public List<string>? Regions { get; set; }

    /// <summary>
    /// A missing name reads as an empty string; setting adds or replaces the entry.
    /// </summary>
    public string this[string name]
    {
        get => Fields.TryGetValue(name, out var v) ? v : string.Empty;
        set => Fields[name] = value;
    }

    /// <summary>
    /// Field entries are copied in order and "regions" is added, as an empty list when Regions is
    /// null.
    /// </summary>
    public Dictionary<string, object?> ToJson()
    {
        var dict = new Dictionary<string, object?>();
        foreach (var (k, v) in Fields)
            dict[k] = v;
        dict["regions"] = Regions ?? new List<string>();
        return dict;
    }
}

public static class IpBinEditor
{
    public const int IpBinSize = 2048;

    /// <summary>
    /// The fields run end to end over bytes 0 to 127; later bytes are never decoded and pass
    /// through Write only by way of Raw.
    /// </summary>
    public static readonly IReadOnlyList<IpBinField> Fields = new IpBinField[]
    {
        new(0,   16, "hardware_id"),
        new(16,  16, "maker_id"),
        new(32,  10, "product_number"),
        new(42,  6,  "product_version"),
        new(48,  8,  "release_date"),
        new(56,  8,  "boot_filename"),
        new(64,  16, "software_type"),
        new(80,  8,  "region_code"),
        new(88,  8,  "peripherals"),
        new(96,  16, "product_name"),
        new(112, 16, "product_name_2"),
    };

    /// <summary>
    /// The order here fixes the letter order Write emits, e.g. Regions ["Europe", "Japan"] becomes
    /// "JE".
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> RegionFlags =
        new KeyValuePair<string, string>[]
        {
            new("J", "Japan"),
            new("U", "USA"),
            new("E", "Europe"),
        };

    /// <summary>
    /// Maps each byte below 0x80 to the same char and every other byte to U+FFFD, one char per
    /// byte.
    /// </summary>
    private static string DecodeAscii(ReadOnlySpan<byte> raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (byte b in raw)
            sb.Append(b < 0x80 ? (char)b : '\uFFFD');
        return sb.ToString();
    }

    public static IpBinData Read(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException($"IP.BIN not found: {path}", path);

        byte[] data = File.ReadAllBytes(path);
        return Parse(data, path);
    }

    public static IpBinData Parse(byte[] data, string path = "")
    {
        if (data.Length < IpBinSize)
            throw new InvalidDataException(
                $"File too small to be IP.BIN: {data.Length} bytes (need {IpBinSize})");

        // A case-sensitive substring test on the trimmed first 16 bytes.
        string hwId = DecodeAscii(data.AsSpan(0, 16)).Trim();
        if (!hwId.Contains("SEGA"))
            throw new InvalidDataException(
                $"Not a valid Dreamcast IP.BIN (hardware_id: \"{hwId}\")");

        // Raw is a new array holding only the first 2048 bytes, so longer input is cut and later
        // changes to data do not reach it.
        var result = new IpBinData
        {
            Raw = data[..IpBinSize],
            Path = path,
        };

        foreach (var field in Fields)
        {
            var span = data.AsSpan(field.Offset, field.Length);
            // The two product name fields decode as Latin-1 so bytes above 0x7F keep their
            // characters; the rest go through DecodeAscii.
            string value = field.Name is "product_name" or "product_name_2"
                ? Encoding.Latin1.GetString(span).TrimEnd()
                : DecodeAscii(span).TrimEnd();
            result.Fields[field.Name] = value;
        }

        // Each flag letter found anywhere in region_code adds its region, e.g. "JUE" gives Japan,
        // USA, Europe and "U" gives only USA.
        string regionRaw = result["region_code"];
        result.Regions = RegionFlags
            .Where(f => regionRaw.Contains(f.Key))
            .Select(f => f.Value)
            .ToList();

        return result;
    }

    /// <summary>
    /// Writes exactly length bytes: longer values are truncated and shorter ones space-filled, e.g.
    /// "SEGA" in 16 bytes becomes SEGA plus 12 spaces.
    /// </summary>
    private static void WritePadded(byte[] data, int offset, int length, string value)
    {
        if (value.Any(c => c > 0xFF))
            throw new ArgumentException($"IP.BIN fields only accept Latin-1 characters: \"{value}\"");

        byte[] encoded = Encoding.Latin1.GetBytes(value);
        for (int i = 0; i < length; i++)
            data[offset + i] = i < encoded.Length ? encoded[i] : (byte)0x20; // ' '
    }

    public static void Write(IpBinData fields, string outputPath)
    {
        if (fields.Raw.Length < IpBinSize)
            throw new ArgumentException("fields must contain a valid Raw buffer of 2048 bytes");

        // Cloning leaves the caller's Raw untouched; fields missing from Fields keep their
        // original bytes.
        byte[] buffer = (byte[])fields.Raw.Clone();

        foreach (var field in Fields)
        {
            if (!fields.Fields.TryGetValue(field.Name, out var value))
                continue;
            WritePadded(buffer, field.Offset, field.Length, value);
        }

        if (fields.Regions is not null)
        {
            // The region-code flag string is fixed-length at offset 80.
            string flag = string.Concat(
                RegionFlags.Where(f => fields.Regions.Contains(f.Value))
                           .Select(f => f.Key)
            );
            WritePadded(buffer, 80, 8, flag);
        }

        File.WriteAllBytes(outputPath, buffer);
    }

    public static IpBinData SetRegionFree(IpBinData fields)
    {
        // Replaces the list, so the next Write stores "JUE" in region_code.
        fields.Regions = ["Japan", "USA", "Europe"];
        return fields;
    }

    public static IpBinData SetVgaEnabled(IpBinData fields)
    {
        // A missing or non-hex value counts as 0, leaving only 0x10 set; "00000001" becomes
        // "00000011".
        string raw = fields.Fields.TryGetValue("peripherals", out var v)
            ? v
            : "00000000";
        if (!int.TryParse(raw.Trim(), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out int num))
            num = 0;

        num |= 0x10;    // bit 4 = VGA box support
        fields["peripherals"] = num.ToString("X8", CultureInfo.InvariantCulture);
        return fields;
    }
}
