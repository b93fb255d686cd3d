/*
 * Tests patch creation with PatchBuilder and patch application with RomPatcher. ROM images come
 * from a fixed random seed, so every run builds the same bytes. The format tests build a patch
 * from two files, apply it to the original and compare the result with the modified file. The
 * other tests write IPS, UPS, APS, PPF and DPS cases and check the manifest and built-in checks,
 * including how ignoreChecksum skips them.
 */
using System.Buffers.Binary;
using OpenRom.Core.Patching;

namespace OpenRom.Core.Tests;

/// <summary>Creating patches with PatchBuilder and applying them with RomPatcher.</summary>
public sealed class PatchTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>An N64-like image (big-endian header byte), so that APS (N64) records its header.</summary>
    private static byte[] Original(int size = 0x30000)
    {
        var rom = new byte[size];
        // Seed 7 makes every call return the same bytes for a given size, so separate calls to
        // Original() produce identical ROMs.
        new Random(7).NextBytes(rom);
        rom[0] = 0x80;
        return rom;
    }

    private static byte[] Modified(byte[] original)
    {
        // The modified ROM grows by 300 bytes, gets 64 bytes flipped at 0x100 and 40 bytes set to
        // 0xEE at 0x10000, and ends in 1, so the patch has to carry the growth as well as the
        // edits inside the ROM.
        byte[] modified = [.. original, .. new byte[300]];
        for (int i = 0x100; i < 0x140; i++) modified[i] ^= 0x5A;
        Array.Fill(modified, (byte)0xEE, 0x10000, 40);
        modified[^1] = 1;
        return modified;
    }

    [Theory]
    [InlineData("IPS")]
    [InlineData("IPS32")]
    [InlineData("EBP")]
    [InlineData("UPS")]
    [InlineData("BPS")]
    [InlineData("PPF3")]
    [InlineData("APS (GBA)")]
    [InlineData("APS (N64)")]
    public void PatchBuiltInEachFormatAppliesBackToTheModifiedRom(string format)
    {
        var original = Original();
        var modified = Modified(original);
        var orig = _dir.Write("rom.bin", original);
        var mod = _dir.Write("mod.bin", modified);
        var patch = _dir.PathOf("game" + PatchBuilder.ExtensionFor(format));

        // Build also writes a JSON manifest next to the patch, and Apply checks it first, as the
        // first entry of report.Checks.
        var built = PatchBuilder.Build(orig, mod, patch, format);
        var report = RomPatcher.Apply(patch, orig, _dir.PathOf("out.bin"));

        Assert.Equal(patch + ".json", built.ManifestPath);
        Assert.Equal(modified, File.ReadAllBytes(_dir.PathOf("out.bin")));
        Assert.Equal(new PatchCheck("Base ROM (SHA-256 manifest)", CheckOutcome.Passed), report.Checks[0]);
        Assert.All(report.Checks, c => Assert.Equal(CheckOutcome.Passed, c.Outcome));
    }

    [Fact]
    public void UpsReadsTheTerminatorOfAChangeInTheLastByte()
    {
        // At this size, a reader that stops before the hunk's terminator misreads the patch's tail.
        var original = Original(0x1001);
        var modified = (byte[])original.Clone();
        modified[^1] ^= 0x5A;
        var orig = _dir.Write("u/rom.bin", original);
        var patch = _dir.PathOf("u/p.ups");
        PatchBuilder.Build(orig, _dir.Write("u/mod.bin", modified), patch, "UPS");
        // With the sidecar manifest deleted, Apply has to depend on the UPS data alone.
        File.Delete(PatchManifest.SidecarPath(patch));

        RomPatcher.Apply(patch, orig, _dir.PathOf("u/out.bin"));

        Assert.Equal(modified, File.ReadAllBytes(_dir.PathOf("u/out.bin")));
    }

    [Fact]
    public void ManifestRefusesAnotherRomUnlessChecksumsAreIgnored()
    {
        var orig = _dir.Write("m/rom.bin", Original());
        var other = _dir.Write("m/other.bin", Original(0x30001));
        var patch = _dir.PathOf("m/p.ups");
        PatchBuilder.Build(orig, _dir.Write("m/mod.bin", Modified(Original())), patch, "UPS");

        // With the manifest present, a different ROM fails its SHA-256 check; without it, the
        // format's own check refuses; with ignoreChecksum every check is marked Skipped and the
        // patch is still applied.
        Assert.StartsWith("Base ROM mismatch", Assert.Throws<PatchException>(() => RomPatcher.Apply(patch, other, _dir.PathOf("m/o1"))).Message);
        File.Delete(PatchManifest.SidecarPath(patch));
        Assert.Equal("ROM is not compatible with this patch.", Assert.Throws<PatchException>(() => RomPatcher.Apply(patch, other, _dir.PathOf("m/o2"))).Message);
        var report = RomPatcher.Apply(patch, other, _dir.PathOf("m/o3"), ignoreChecksum: true);
        Assert.All(report.Checks, c => Assert.Equal(CheckOutcome.Skipped, c.Outcome));
    }

    [Fact]
    public void IpsTruncatesAShrunkenRomAndRefusesToOverwriteItsInputs()
    {
        var original = Original();
        var orig = _dir.Write("t/rom.bin", original);
        // The modified file is only the first 0x1000 bytes, so the output must be cut short, not
        // just have bytes written into it.
        var mod = _dir.Write("t/mod.bin", original[..0x1000]);
        var patch = _dir.PathOf("t/p.ips");
        PatchBuilder.Build(orig, mod, patch, "IPS");

        RomPatcher.Apply(patch, orig, _dir.PathOf("t/out.bin"));

        Assert.Equal(original[..0x1000], File.ReadAllBytes(_dir.PathOf("t/out.bin")));
        // Output paths that point at an input are rejected when applying and when building.
        Assert.Throws<PatchException>(() => RomPatcher.Apply(patch, orig, orig));
        Assert.Throws<PatchException>(() => PatchBuilder.Build(orig, mod, mod, "BPS"));
    }

    [Fact]
    public void ApsGbaPatchRestoresTheOriginalFromTheModifiedRom()
    {
        var original = Original(0x18000);
        var orig = _dir.Write("a/rom.gba", original);
        var mod = _dir.Write("a/mod.gba", Modified(original));
        var patch = _dir.PathOf("a/p.aps");
        PatchBuilder.Build(orig, mod, patch, "APS (GBA)");
        File.Delete(PatchManifest.SidecarPath(patch));

        // Applying the patch to the modified ROM gives back the original.
        RomPatcher.Apply(patch, mod, _dir.PathOf("a/back.gba"));

        Assert.Equal(original, File.ReadAllBytes(_dir.PathOf("a/back.gba")));
        var damaged = _dir.Write("a/damaged.gba", new byte[0x18000]);
        // A zero-filled file of the right size does not match the patch, and it is rejected.
        Assert.Throws<PatchException>(() => RomPatcher.Apply(patch, damaged, _dir.PathOf("a/x.gba")));
    }

    /// <summary>A PPF header: magic, encoding, a 50-byte description.</summary>
    private static List<byte> PpfHeader(string magic, byte encoding) =>
        [.. Discs.Text(magic), encoding, .. Discs.Text(new string(' ', 50))];

    /// <summary>
    /// Writes the value as eight little-endian bytes and keeps the first size of them; Le(0x10, 4)
    /// gives 10 00 00 00, and any higher bytes are dropped.
    /// </summary>
    private static byte[] Le(long value, int size)
    {
        var bytes = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
        return bytes[..size];
    }

    [Fact]
    public void PpfOfEachVersionAppliesAndTheRomBlockIsCheckedUnlessIgnored()
    {
        var rom = Original(0x10000);
        var romPath = _dir.Write("ppf/game.bin", rom);
        // The 1024-byte block of the ROM that the PPF2 and PPF3 headers carry for the ROM check.
        var block = rom[0x9320..(0x9320 + 1024)];

        // PPF3 with a block check and undo data: one record writing AB CD at 0x10.
        var ppf3 = PpfHeader("PPF30", 2);
        // After four header bytes and the block comes the record: an 8-byte offset, length 2, the
        // new bytes AB CD, then the two original bytes as undo data.
        ppf3.AddRange([0, 1, 1, 0, .. block, .. Le(0x10, 8), 2, 0xAB, 0xCD, rom[0x10], rom[0x11]]);
        var good = _dir.Write("ppf/v3.ppf", [.. ppf3]);
        // PPF2: ROM size, block, one record, then a FILE_ID.DIZ.
        var ppf2 = PpfHeader("PPF20", 1);
        // The four bytes after FILE_ID.DIZ give its length, 2, which is the length of "hi".
        ppf2.AddRange([.. Le(rom.Length, 4), .. block, .. Le(0x20, 4), 1, 0x77,
            .. Discs.Text("@BEGIN_FILE_ID.DIZ"), .. Discs.Text("hi"), .. Discs.Text("@END_FILE_ID.DIZ"), .. Le(2, 4)]);
        var v2 = _dir.Write("ppf/v2.ppf", [.. ppf2]);
        // PPF1: records follow the 56-byte header directly.
        var v1 = _dir.Write("ppf/v1.ppf", [.. PpfHeader("PPF10", 0), .. Le(0x30, 4), 2, 0x11, 0x22]);
        // Index 60 is 56 header bytes plus four, which is the first byte of the copied block, so
        // flipping it makes the ROM check fail.
        ppf3[60] ^= 0xFF;
        var mismatch = _dir.Write("ppf/bad.ppf", [.. ppf3]);

        var report = RomPatcher.Apply(good, romPath, _dir.PathOf("ppf/out3.bin"));
        RomPatcher.Apply(v2, romPath, _dir.PathOf("ppf/out2.bin"));
        RomPatcher.Apply(v1, romPath, _dir.PathOf("ppf/out1.bin"));

        Assert.Equal(("PPF3", "ROM data block"), (report.Format, report.Checks.Single().Label));
        Assert.Equal([.. rom[..0x10], 0xAB, 0xCD, .. rom[0x12..]], File.ReadAllBytes(_dir.PathOf("ppf/out3.bin")));
        Assert.Equal([.. rom[..0x20], 0x77, .. rom[0x21..]], File.ReadAllBytes(_dir.PathOf("ppf/out2.bin")));
        Assert.Equal([.. rom[..0x30], 0x11, 0x22, .. rom[0x32..]], File.ReadAllBytes(_dir.PathOf("ppf/out1.bin")));
        Assert.Throws<PatchException>(() => RomPatcher.Apply(mismatch, romPath, _dir.PathOf("ppf/x.bin")));
        var ignored = RomPatcher.Apply(mismatch, romPath, _dir.PathOf("ppf/y.bin"), ignoreChecksum: true);
        Assert.Equal(CheckOutcome.Skipped, ignored.Checks.Single().Outcome);
    }

    [Fact]
    public void DpsCopiesRomBlocksAndPatchData()
    {
        var rom = Original(0x1000);
        var header = new byte[198];
        header[193] = 1;
        // The ROM length at offset 0xC2 is what the single "ROM size" check compares.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(0xC2), (uint)rom.Length);
        // The first record (leading 0) carries 0, 0x800 and 0x800 and places ROM bytes 0x800–0xFFF
        // at the start of the output; the second (leading 1) writes 1, 2, 3 at 0x800.
        byte[] records = [0, .. Le(0, 4), .. Le(0x800, 4), .. Le(0x800, 4), 1, .. Le(0x800, 4), .. Le(3, 4), 1, 2, 3];
        var patch = _dir.Write("dps/p.dps", [.. header, .. records]);

        var report = RomPatcher.Apply(patch, _dir.Write("dps/rom.bin", rom), _dir.PathOf("dps/out.bin"));

        Assert.Equal([.. rom[0x800..0x1000], 1, 2, 3], File.ReadAllBytes(_dir.PathOf("dps/out.bin")));
        Assert.Equal("ROM size", report.Checks.Single().Label);
    }
}
