using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace OpenRom.Core.Patching;

/// <summary>
/// One conformance check in a <see cref="PatchReport"/>, independent
/// of its operator-facing rendering.
/// </summary>
public sealed record PatchCheck(string Label, CheckOutcome Outcome);

/// <summary>
/// Skipped when the caller asked to ignore checksums.
/// </summary>
public enum CheckOutcome
{
    Passed,
    Skipped,
}

/// <summary>
/// Result of a patch build, carrying the output format and the
/// conformance checks.
/// </summary>
public sealed record PatchReport(
    string Format,
    IReadOnlyList<PatchCheck> Checks)
{
    /// <summary>
    /// A report with no conformance checks.
    /// </summary>
    public PatchReport(string format)
        : this(format, Array.Empty<PatchCheck>())
    {
    }
}

/// <summary>
/// Structured result for a written patch file. This records the
/// observable output facts without requiring renderers to parse the
/// operator-facing conformance checks.
/// </summary>
public sealed record PatchBuildReport(
    string Format,
    long OutputSizeBytes,
    string OutputPath,
    string ManifestPath);

/// <summary>
/// Checksum primitives for patch verification: CRC-32 and CRC-16.
/// </summary>
public static class Checksums
{
    private static readonly ushort[] Crc16Table = BuildCrc16Table();

    /// <summary>
    /// Entry i is the CRC of the single byte i fed through eight MSB-first shifts with polynomial
    /// 0x1021 and no seed. Crc16 relies on this to process one byte per lookup.
    /// </summary>
    private static ushort[] BuildCrc16Table()
    {
        ushort[] t = new ushort[256];
        for (int i = 0; i < 256; i++)
        {
            ushort r = (ushort)(i << 8);
            for (int k = 0; k < 8; k++)
            {
                r = (r & 0x8000) != 0
                    ? (ushort)((r << 1) ^ 0x1021)
                    : (ushort)(r << 1);
            }

            t[i] = r;
        }

        return t;
    }

    /// <summary>
    /// CRC-32, returned numerically.
    /// </summary>
    public static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        return RomRenamer.GetCrc32(bytes, 0u);
    }

    /// <summary>
    /// CRC-16, CCITT polynomial 0x1021 seeded with 0xFFFF.
    /// </summary>
    public static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xffff;
        foreach (byte b in data)
        {
            // Table-driven MSB-first step: the top byte of the running CRC, XORed with the input
            // byte, picks the entry, and the low byte shifts up. Empty input returns the 0xFFFF
            // seed unchanged.
            crc = (ushort)((crc << 8) ^ Crc16Table[((crc >> 8) ^ b) & 0xff]);
        }

        return crc;
    }
}

/// <summary>
/// Base/target ROM identity carried in the patch manifest.
/// </summary>
public sealed record RomIdentity(
    string FileName,
    long SizeBytes,
    string Crc32,
    string Sha256)
{
    public static RomIdentity FromFile(string path)
    {
        // The whole image is read into memory once and all three values come from the same bytes.
        byte[] bytes = File.ReadAllBytes(path);
        return new RomIdentity(
            Path.GetFileName(path),
            bytes.Length,
            Checksums.Crc32(bytes).ToString("x8", CultureInfo.InvariantCulture),
            Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)));
    }

    internal Dictionary<string, object?> ToJson()
    {
        return new Dictionary<string, object?>
        {
            ["fileName"] = FileName,
            ["sizeBytes"] = SizeBytes,
            ["crc32"] = Crc32,
            ["sha256"] = Sha256
        };
    }

    internal static RomIdentity FromJson(System.Text.Json.JsonElement json)
    {
        return new RomIdentity(
            json.TryGetProperty("fileName", out System.Text.Json.JsonElement name)
                && name.ValueKind == System.Text.Json.JsonValueKind.String
                    ? name.GetString()! : string.Empty,
            json.GetProperty("sizeBytes").GetInt64(),
            json.GetProperty("crc32").GetString()!,
            json.GetProperty("sha256").GetString()!);
    }
}

/// <summary>
/// Typed patch-validation manifest. The schema version is fixed for
/// the release so older and newer OpenRom builds cannot guess fields
/// or silently apply an unvalidated patch.
/// </summary>
public sealed record PatchManifest(
    string Format,
    RomIdentity BaseRom,
    RomIdentity TargetRom)
{
    public const int SchemaVersion = 1;
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new() { WriteIndented = true };

    /// <summary>
    /// The manifest sits beside the patch, e.g. "game.bps" gives "game.bps.json".
    /// </summary>
    public static string SidecarPath(string patchPath) =>
        patchPath + ".json";

    /// <summary>
    /// A missing sidecar is not an error and yields null. Callers decide whether to apply without
    /// validation.
    /// </summary>
    public static PatchManifest? ReadForPatch(string patchPath)
    {
        string path = SidecarPath(patchPath);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            using System.Text.Json.JsonDocument document =
                System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            System.Text.Json.JsonElement root = document.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                throw new FormatException("Manifest root must be an object.");
            }

            // A missing, non-integer or different schemaVersion is rejected the same way, so no
            // other version is ever partly read.
            if (!root.TryGetProperty("schemaVersion", out System.Text.Json.JsonElement version)
                || !version.TryGetInt32(out int schema)
                || schema != SchemaVersion)
            {
                throw new PatchException("Unsupported patch manifest schema.");
            }

            return new PatchManifest(
                root.TryGetProperty("format", out System.Text.Json.JsonElement format)
                    && format.ValueKind == System.Text.Json.JsonValueKind.String
                        ? format.GetString()! : "unknown",
                RomIdentity.FromJson(root.GetProperty("baseRom")),
                RomIdentity.FromJson(root.GetProperty("targetRom")));
        }
        catch (PatchException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new PatchException(
                "Invalid patch manifest: " + ex.Message);
        }
    }

    public void WriteForPatch(string patchPath)
    {
        Dictionary<string, object?> document = new()
        {
            ["schemaVersion"] = SchemaVersion,
            ["format"] = Format,
            ["baseRom"] = BaseRom.ToJson(),
            ["targetRom"] = TargetRom.ToJson()
        };
        // Overwrites any existing sidecar.
        File.WriteAllText(
            SidecarPath(patchPath),
            System.Text.Json.JsonSerializer.Serialize(document, JsonOptions) + "\n");
    }

    public void ValidateBase(string romPath)
    {
        if (!File.Exists(romPath))
        {
            throw new PatchException("Base ROM not found: " + romPath);
        }

        RomIdentity actual = RomIdentity.FromFile(romPath);
        // Only size and SHA-256 decide a match. File name and CRC-32 are reported but never
        // compared, so a renamed ROM still passes.
        if (actual.SizeBytes != BaseRom.SizeBytes
            || !string.Equals(actual.Sha256, BaseRom.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new PatchException(
                $"Base ROM mismatch. Expected {BaseRom.FileName} " +
                $"(size {BaseRom.SizeBytes}, SHA-256 {BaseRom.Sha256}), " +
                $"but received {actual.FileName} " +
                $"(size {actual.SizeBytes}, SHA-256 {actual.Sha256}).");
        }
    }
}
