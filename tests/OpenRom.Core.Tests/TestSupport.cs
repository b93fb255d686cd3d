/*
 * Shared test helpers used by the other test files. A module initializer points AppConfig at a
 * fresh temporary folder and turns off console logging before any test code runs. TempDir gives
 * tests a disposable folder and writes files into it, creating parent folders as needed. Discs
 * builds small ISO9660, raw MODE1 and stereo audio images as byte arrays.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;

namespace OpenRom.Core.Tests;

/// <summary>Points the process-wide config at one temporary folder before any test runs.</summary>
internal static class TestSetup
{
    public static readonly string ConfigDir = Directory.CreateTempSubdirectory("openrom_cfg_").FullName;

    /// <summary>
    /// The runtime calls this once, when the test assembly loads, so the override is set before any
    /// test touches AppConfig.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        AppConfig.ConfigDirectoryOverride = ConfigDir;
        Logger.EchoToConsole = false;
    }
}

/// <summary>Tests that change AppConfig run alone, after the others.</summary>
[CollectionDefinition("AppConfig", DisableParallelization = true)]
public sealed class AppConfigCollection;

/// <summary>A temporary folder for one test class.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// xUnit constructs a test class for every test, so each test gets its own uniquely named
    /// folder, and Dispose runs after it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("openrom_test_").FullName;

    public string PathOf(string name) => Path.Combine(Root, name);

    public string Write(string name, byte[] data)
    {
        var path = PathOf(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// Latin-1 maps every character from U+0000 to U+00FF to one byte, so strings such as CUE
    /// sheets are written byte for byte.
    /// </summary>
    public string Write(string name, string text) => Write(name, Encoding.Latin1.GetBytes(text));

    public void Dispose()
    {
        // Cleanup swallows IOException, so a folder that cannot be deleted stays on disk and no
        // test fails because of it.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>Small disc images built byte by byte.</summary>
internal static class Discs
{
    /// <summary>
    /// The 12-byte sync pattern that starts every raw 2352-byte sector.
    /// </summary>
    public static readonly byte[] Sync = [0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00];

    public static byte[] Text(string text) => Encoding.ASCII.GetBytes(text);

    /// <summary>A 2048-byte-sector ISO9660 image: PVD at 16, root directory at 18, files after it.</summary>
    public static byte[] Iso(string systemId, params (string Name, byte[] Data)[] files)
    {
        int next = 19;
        // Files are laid out from sector 19 on, each taking at least one sector; files of 3000 and
        // 0 bytes get extents 19 and 21, leaving next at 22.
        var extents = files.Select(f => { int at = next; next += Math.Max(1, (f.Data.Length + 2047) / 2048); return at; }).ToArray();
        // The image is at least 32 sectors long, even when files need fewer.
        var image = new byte[Math.Max(next, 32) * 2048];
        var pvd = image.AsSpan(16 * 2048, 2048);
        // Primary volume descriptor: type 1, "CD001", version 1, system ID at byte 8, root
        // directory record at byte 156.
        pvd[0] = 1;
        "CD001"u8.CopyTo(pvd[1..]);
        pvd[6] = 1;
        Encoding.ASCII.GetBytes(systemId.PadRight(32)).CopyTo(pvd[8..]);
        DirRecord(pvd[156..], 18, 2048, "\0", true);
        // A type-255 descriptor at sector 17 ends the descriptor set.
        image[17 * 2048] = 255;
        "CD001"u8.CopyTo(image.AsSpan(17 * 2048 + 1));
        var root = image.AsSpan(18 * 2048, 2048);
        // The root directory starts with its "." and ".." entries, written as the one-byte names 0
        // and 1.
        int p = DirRecord(root, 18, 2048, "\0", true);
        p += DirRecord(root[p..], 18, 2048, "\u0001", true);
        for (int i = 0; i < files.Length; i++)
        {
            p += DirRecord(root[p..], extents[i], files[i].Data.Length, files[i].Name + ";1", false);
            files[i].Data.CopyTo(image, extents[i] * 2048);
        }
        return image;
    }

    private static int DirRecord(Span<byte> record, int lba, int size, string name, bool directory)
    {
        // Records are padded to an even length: "\0" gives 33 + 1 + 1 = 35, and "A.BIN;1" gives
        // 40.
        int length = 33 + name.Length + ((33 + name.Length) & 1);
        record[0] = (byte)length;
        // Extent and size are each stored twice, little-endian and then big-endian.
        BinaryPrimitives.WriteInt32LittleEndian(record[2..], lba);
        BinaryPrimitives.WriteInt32BigEndian(record[6..], lba);
        BinaryPrimitives.WriteInt32LittleEndian(record[10..], size);
        BinaryPrimitives.WriteInt32BigEndian(record[14..], size);
        record[25] = (byte)(directory ? 2 : 0);
        record[32] = (byte)name.Length;
        Encoding.Latin1.GetBytes(name).CopyTo(record[33..]);
        return length;
    }

    /// <summary>Raw 2352-byte MODE1 sectors: sync, BCD address from 00:02:00 on, mode, user data.</summary>
    public static byte[] Raw(byte[] cooked, int firstLba = 0)
    {
        int sectors = (cooked.Length + 2047) / 2048;
        var raw = new byte[sectors * 2352];
        for (int i = 0; i < sectors; i++)
        {
            var sector = raw.AsSpan(i * 2352, 2352);
            Sync.CopyTo(sector);
            // Adding 150 frames makes LBA 0 read as 00:02:00; a minute is 4500 frames (60 × 75).
            int frames = firstLba + i + 150;
            sector[12] = Bcd(frames / 4500);
            sector[13] = Bcd(frames / 75 % 60);
            sector[14] = Bcd(frames % 75);
            sector[15] = 1;
            // The last sector takes whatever bytes remain and is zero-filled after them.
            cooked.AsSpan(i * 2048, Math.Min(2048, cooked.Length - i * 2048)).CopyTo(sector[16..]);
        }
        return raw;
    }

    /// <summary>
    /// Writes each decimal digit in a nibble, so 42 becomes 0x42.
    /// </summary>
    private static byte Bcd(int value) => (byte)(value / 10 * 16 + value % 10);

    /// <summary>16-bit stereo audio: a loud sine, little-endian.</summary>
    public static byte[] Audio(int sectors)
    {
        var audio = new byte[sectors * 2352];
        for (int i = 0; i < audio.Length / 2; i++)
            BinaryPrimitives.WriteInt16LittleEndian(audio.AsSpan(i * 2), (short)(Math.Sin(i / 20.0) * 20000));
        return audio;
    }
}
