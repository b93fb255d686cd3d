using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using OpenRom.Core.Patching;

namespace OpenRom.Core.Tests;

/// <summary>
/// Every conversion route through Converter.Convert, with the job filled the way the GUI fills
/// it, and the other library calls that run outside tools (setup.sh links them).
/// </summary>
public sealed class ConverterTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    private static byte[] Ps1Iso() => Discs.Iso("PLAYSTATION", ("SYSTEM.CNF", Discs.Text("BOOT = cdrom:\\SLUS_000.01;1\r\n")), ("DATA.BIN", new byte[300 * 2048]));

    private static byte[] Ps2Iso() => Discs.Iso("PLAYSTATION", ("SYSTEM.CNF", Discs.Text("BOOT2 = cdrom0:\\SLUS_200.01;1\r\n")), ("DATA.BIN", new byte[300 * 2048]));

    internal static (bool Ok, ConversionJob Job, string Log) Convert(string file, string target, string? outputDir = null,
        string? media = null, string? audioCodec = "flac", bool verify = false, string compression = "Normal")
    {
        var log = new StringBuilder();
        var job = new ConversionJob
        {
            FilePath = file,
            OutputDir = outputDir ?? Path.GetDirectoryName(Path.GetFullPath(file))!,
            TargetFormat = target,
            Compression = compression,
            Verify = verify,
            Media = media,
            AudioCodec = audioCodec,
        };
        Directory.CreateDirectory(job.OutputDir);
        var ok = new Converter(onLog: line => { lock (log) log.AppendLine(line); }).Convert(job);
        return (ok, job, log.ToString());
    }

    private static void AssertConverted((bool Ok, ConversionJob Job, string Log) result, string output)
    {
        Assert.True(result.Ok, result.Job.Error + "\n" + result.Log);
        Assert.True(File.Exists(output) || Directory.Exists(output), output + " missing\n" + result.Log);
    }

    [Fact]
    public void IsoGoesToChdByPlatformAndComesBack()
    {
        var ps2 = _dir.Write("iso/ps2.iso", Ps2Iso());
        var ps1 = _dir.Write("iso/ps1.iso", Ps1Iso());

        var dvd = Convert(ps2, "CHD");
        var cd = Convert(ps1, "CHD");
        AssertConverted(dvd, _dir.PathOf("iso/ps2.chd"));
        AssertConverted(cd, _dir.PathOf("iso/ps1.chd"));
        Assert.Contains(" createdvd ", dvd.Log);
        Assert.Contains(" createcd ", cd.Log);
        Assert.Equal(("dvd", "cd"), (Detector.DetectFile(_dir.PathOf("iso/ps2.chd")).ChdType, Detector.DetectFile(_dir.PathOf("iso/ps1.chd")).ChdType));
        Assert.Equal("PS1", ChdInspector.GuessPlatform(_dir.PathOf("iso/ps1.chd")));
        // A version 4 header: read-only CD hunks of 4 frames, writable 4096-byte hunks.
        foreach (var (flags, hunk, type) in new[] { (0, 4 * 2448, "cd"), (2, 4096, "dvd") })
        {
            var v4 = new byte[108];
            Discs.Text("MComprHD").CopyTo(v4, 0);
            foreach (var (at, value) in new[] { (8, 108), (12, 4), (16, flags), (44, hunk) })
                BinaryPrimitives.WriteInt32BigEndian(v4.AsSpan(at), value);
            Assert.Equal(type, Detector.DetectFile(_dir.Write($"iso/v4{type}.chd", v4)).ChdType);
        }

        AssertConverted(Convert(_dir.PathOf("iso/ps2.chd"), "ISO", _dir.PathOf("back")), _dir.PathOf("back/ps2.iso"));
        Assert.Equal(File.ReadAllBytes(ps2), File.ReadAllBytes(_dir.PathOf("back/ps2.iso")));
        var asIso = Convert(_dir.PathOf("iso/ps1.chd"), "ISO", _dir.PathOf("back"));
        AssertConverted(asIso, _dir.PathOf("back/ps1.cue"));
        Assert.Contains("CD-type CHD extracted as BIN/CUE", asIso.Log);
        Assert.True(File.Exists(_dir.PathOf("back/ps1.bin")));
    }

    [Fact]
    public void UnknownIsoNeedsAMediaType()
    {
        var iso = _dir.Write("unknown/data.iso", Discs.Iso("", ("README.TXT", Discs.Text("hello"))));

        var refused = Convert(iso, "CHD");
        var asCd = Convert(iso, "CHD", media: "cd");

        Assert.False(refused.Ok);
        Assert.StartsWith("Unsupported or ambiguous media type for platform 'UNKNOWN'", refused.Job.Error);
        AssertConverted(asCd, _dir.PathOf("unknown/data.chd"));
        Assert.Contains(" createcd ", asCd.Log);
    }

    [Fact]
    public void LooseBinGetsATemporaryCueAndVerifiesItsChd()
    {
        var bin = _dir.Write("bin/game.bin", Discs.Raw(Ps1Iso()));

        var result = Convert(bin, "CHD", verify: true);

        AssertConverted(result, _dir.PathOf("bin/game.chd"));
        Assert.Contains("[AUTO-CUE] Detected BIN mode: MODE1/2352", result.Log);
        Assert.Contains("[VERIFY]", result.Log);
        Assert.False(File.Exists(_dir.PathOf("bin/game_auto.cue")));
        Assert.Equal("PS1", ChdInspector.GuessPlatform(_dir.PathOf("bin/game.chd")));

        var damaged = _dir.PathOf("bin/damaged.chd");
        var bytes = File.ReadAllBytes(_dir.PathOf("bin/game.chd"));
        for (int i = bytes.Length / 2; i < bytes.Length / 2 + 64; i++) bytes[i] ^= 0xFF;
        File.WriteAllBytes(damaged, bytes);
        Assert.False(Validator.VerifyChd(damaged, _ => { }));
    }

    [Fact]
    public void CueAudioCodecPicksTheCompressionAndLossyCleansUp()
    {
        _dir.Write("cue/disc.bin", [.. Discs.Raw(Ps1Iso()), .. Discs.Audio(300)]);
        var cue = _dir.Write("cue/disc.cue",
            $"FILE \"disc.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n  TRACK 02 AUDIO\n    INDEX 00 00:{Ps1Iso().Length / 2048 / 75:00}:{Ps1Iso().Length / 2048 % 75:00}\n    INDEX 01 00:{Ps1Iso().Length / 2048 / 75 + 2:00}:{Ps1Iso().Length / 2048 % 75:00}\n");

        var flac = Convert(cue, "CHD", _dir.PathOf("flac"));
        var compat = Convert(cue, "CHD", _dir.PathOf("compat"), audioCodec: "compat");
        var lossy = Convert(cue, "CHD", _dir.PathOf("lossy"), audioCodec: "lossy");
        var max = Convert(cue, "CHD", _dir.PathOf("max"), audioCodec: null, compression: "Max");

        AssertConverted(max, _dir.PathOf("max/disc.chd"));
        Assert.Contains("--compression cdlz,cdzs,cdfl", max.Log);
        AssertConverted(flac, _dir.PathOf("flac/disc.chd"));
        AssertConverted(compat, _dir.PathOf("compat/disc.chd"));
        AssertConverted(lossy, _dir.PathOf("lossy/disc.chd"));
        Assert.Contains("--compression cdlz,cdfl", flac.Log);
        Assert.Contains("--compression cdzl", compat.Log);
        Assert.Contains("--compression cdlz,cdzl,cdfl", lossy.Log);
        Assert.Contains("bits removed per sample", lossy.Log);
        Assert.Equal(["disc.chd"], Directory.GetFileSystemEntries(_dir.PathOf("lossy")).Select(Path.GetFileName));

        // A sheet with a WAVE file is left to chdman unchanged.
        var pcm = Discs.Audio(300);
        var header = new byte[44];
        foreach (var (at, text) in new[] { (0, "RIFF"), (8, "WAVEfmt "), (36, "data") }) Discs.Text(text).CopyTo(header, at);
        foreach (var (at, value) in new[] { (4, 36 + pcm.Length), (16, 16), (20, 0x20001), (24, 44100), (28, 176400), (32, 0x100004), (40, pcm.Length) })
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(at), value);
        _dir.Write("cue/track2.wav", [.. header, .. pcm]);
        var wave = _dir.Write("cue/wave.cue", "FILE \"disc.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\nFILE \"track2.wav\" WAVE\n  TRACK 02 AUDIO\n    INDEX 01 00:00:00\n");
        var waveLossy = Convert(wave, "CHD", _dir.PathOf("wave"), audioCodec: "lossy");
        AssertConverted(waveLossy, _dir.PathOf("wave/wave.chd"));
        Assert.Contains("No audio track to process", waveLossy.Log);
    }

    [Fact]
    public void TocSheetsConvertAndAPregapHeldInTheBinIsRepaired()
    {
        var cooked = Ps1Iso();
        int sectors = 150 + cooked.Length / 2048;
        _dir.Write("toc/plain.bin", Discs.Raw(cooked));
        var plain = _dir.Write("toc/plain.toc", $"CD_ROM\nTRACK MODE1_RAW\nDATAFILE \"plain.bin\" #0 00:{sectors / 75 - 2:00}:{sectors % 75:00}\n");
        _dir.Write("toc/gap.bin", Discs.Raw([.. new byte[150 * 2048], .. cooked]));
        var gap = _dir.Write("toc/gap.toc",
            $"CD_ROM\nTRACK MODE1_RAW\nZERO 00:02:00\nDATAFILE \"gap.bin\" #0 00:{sectors / 75:00}:{sectors % 75:00}\nSTART 00:02:00\n");

        AssertConverted(Convert(plain, "CHD"), _dir.PathOf("toc/plain.chd"));
        AssertConverted(Convert(gap, "CHD"), _dir.PathOf("toc/gap.chd"));
        Assert.Empty(Directory.GetFiles(_dir.PathOf("toc"), "*.openrom-tmp.toc"));
        Assert.Equal("PS1", ChdInspector.GuessPlatform(_dir.PathOf("toc/gap.chd")));
    }

    [Fact]
    public void LossyTocAudioIsReadBigEndianAndSurvivesWithinTheRounding()
    {
        var data = Discs.Raw(Ps1Iso());
        var audio = Discs.Audio(300);
        var bigEndian = (byte[])audio.Clone();
        for (int i = 0; i < bigEndian.Length; i += 2) (bigEndian[i], bigEndian[i + 1]) = (bigEndian[i + 1], bigEndian[i]);
        int dataSectors = data.Length / 2352;
        _dir.Write("ltoc/disc.bin", [.. data, .. bigEndian]);
        var toc = _dir.Write("ltoc/disc.toc", $"CD_ROM\nTRACK MODE1_RAW\nDATAFILE \"disc.bin\" #0 00:{dataSectors / 75:00}:{dataSectors % 75:00}\n" +
            $"TRACK AUDIO\nFILE \"disc.bin\" #{data.Length} 00:04:00\n");

        var lossy = Convert(toc, "CHD", _dir.PathOf("ltoc/chd"), audioCodec: "lossy");
        AssertConverted(lossy, _dir.PathOf("ltoc/chd/disc.chd"));
        AssertConverted(Convert(_dir.PathOf("ltoc/chd/disc.chd"), "BIN/CUE", _dir.PathOf("ltoc/back")), _dir.PathOf("ltoc/back/disc.cue"));

        Assert.Contains("bits removed per sample", lossy.Log);
        var back = File.ReadAllBytes(_dir.PathOf("ltoc/back/disc.bin"));
        Assert.Equal(data.Length + audio.Length, back.Length);
        int worst = Enumerable.Range(0, audio.Length / 2).Max(i =>
            Math.Abs(BinaryPrimitives.ReadInt16LittleEndian(audio.AsSpan(i * 2)) - BinaryPrimitives.ReadInt16LittleEndian(back.AsSpan(data.Length + i * 2))));
        Assert.InRange(worst, 1, 32);
    }

    [Fact]
    public void GdiGoesToChdAndBackToGdi()
    {
        var ip = new byte[2048];
        Discs.Text("SEGA SEGAKATANA SEGA ENTERPRISES").CopyTo(ip, 0);
        _dir.Write("gdi/track01.bin", Discs.Raw(new byte[300 * 2048]));
        _dir.Write("gdi/track02.raw", Discs.Audio(300));
        _dir.Write("gdi/track03.bin", Discs.Raw([.. ip, .. new byte[600 * 2048]], 45000));
        var gdi = _dir.Write("gdi/game.gdi", "3\n1 0 4 2352 track01.bin 0\n2 450 0 2352 track02.raw 0\n3 45000 4 2352 track03.bin 0\n");

        AssertConverted(Convert(gdi, "CHD"), _dir.PathOf("gdi/game.chd"));
        Assert.Equal("gd", Detector.DetectFile(_dir.PathOf("gdi/game.chd")).ChdType);
        Assert.Equal("Dreamcast", ChdInspector.GuessPlatform(_dir.PathOf("gdi/game.chd")));
        AssertConverted(Convert(_dir.PathOf("gdi/game.chd"), "GDI", _dir.PathOf("gdi/out")), _dir.PathOf("gdi/out/game.gdi"));
        Assert.Equal(3, GdiReader.ParseGdi(_dir.PathOf("gdi/out/game.gdi")).Count);
    }

    [Fact]
    public void CsoAndEcmRoundTrips()
    {
        var iso = _dir.Write("rt/game.iso", Ps2Iso());
        var bin = _dir.Write("rt/track.bin", Discs.Raw(Ps1Iso()));

        AssertConverted(Convert(iso, "CSO"), _dir.PathOf("rt/game.cso"));
        AssertConverted(Convert(_dir.PathOf("rt/game.cso"), "ISO", _dir.PathOf("cso")), _dir.PathOf("cso/game.iso"));
        AssertConverted(Convert(iso, "ECM"), _dir.PathOf("rt/game.ecm"));
        AssertConverted(Convert(_dir.PathOf("rt/game.ecm"), "ISO", _dir.PathOf("ecm")), _dir.PathOf("ecm/game.iso"));
        AssertConverted(Convert(bin, "ECM"), _dir.PathOf("rt/track.ecm"));
        AssertConverted(Convert(_dir.PathOf("rt/track.ecm"), "BIN", _dir.PathOf("ecm")), _dir.PathOf("ecm/track.bin"));

        Assert.Equal(File.ReadAllBytes(iso), File.ReadAllBytes(_dir.PathOf("cso/game.iso")));
    }

    /// <summary>An Xbox image whose XDVDFS partition starts at 0x2080000, holding one file.</summary>
    private static byte[] XboxImage(byte[] file)
    {
        const int partition = 0x2080000;
        var image = new byte[partition + 35 * 2048 + file.Length];
        var volume = image.AsSpan(partition + 32 * 2048);
        "MICROSOFT*XBOX*MEDIA"u8.CopyTo(volume);
        BinaryPrimitives.WriteUInt32LittleEndian(volume[20..], 33);
        BinaryPrimitives.WriteUInt32LittleEndian(volume[24..], 2048);
        var entry = image.AsSpan(partition + 33 * 2048, 2048);
        entry.Fill(0xFF);
        entry[..4].Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(entry[4..], 35);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], (uint)file.Length);
        entry[12] = 0x20;
        entry[13] = 11;
        "DEFAULT.XBE"u8.CopyTo(entry[14..]);
        file.CopyTo(image, partition + 35 * 2048);
        return image;
    }

    [Fact]
    public void XboxImageIsCutToXisoAndExtracted()
    {
        var iso = _dir.Write("xbox/game.iso", XboxImage([1, 2, 3, 4, 5]));
        Assert.Equal("Xbox", Detector.DetectFile(iso).Platform);

        var cut = Convert(iso, "XISO");
        AssertConverted(cut, iso);
        Assert.Contains($"cmd: extract-xiso.exe -r {iso}", cut.Log);
        var xiso = _dir.PathOf("xbox/game.xiso");
        File.Move(iso, xiso);
        Assert.Equal(("XISO", "Xbox"), (Detector.DetectFile(xiso).Format, Detector.DetectFile(xiso).Platform));
        var files = Convert(xiso, "Files");
        AssertConverted(files, _dir.PathOf("xbox/game_extracted"));
        Assert.Contains($"cmd: extract-xiso.exe -x {xiso} -d {_dir.PathOf("xbox/game_extracted")}", files.Log);
    }

    [Fact]
    public void ContainerRoutesWriteTheirOutputs()
    {
        var iso = _dir.Write("box/game.iso", Ps2Iso());
        var wud = _dir.Write("box/wiiu.wud", new byte[4096]);
        var cci = _dir.Write("box/x360.cci", new byte[4096]);

        AssertConverted(Convert(iso, "RVZ"), _dir.PathOf("box/game.rvz"));
        AssertConverted(Convert(_dir.PathOf("box/game.rvz"), "ISO", _dir.PathOf("rvz")), _dir.PathOf("rvz/game.iso"));
        AssertConverted(Convert(iso, "NKIT"), _dir.PathOf("box/game.nkit.iso"));
        AssertConverted(Convert(wud, "WUA"), _dir.PathOf("box/wiiu.wua"));
        var xbox = Convert(cci, "ISO");
        AssertConverted(xbox, _dir.PathOf("box/x360.iso"));
        Assert.Contains($"cmd: XGDTool.exe --xiso {cci} --out {_dir.PathOf("box")}", xbox.Log);
    }

    [Fact]
    public void InvalidRoutesAndFailingToolsFailTheJob()
    {
        var iso = _dir.Write("bad/game.iso", Ps2Iso());
        var cue = _dir.Write("bad/game.cue", "FILE \"game.iso\" BINARY\n  TRACK 01 MODE1/2048\n    INDEX 01 00:00:00\n");

        Assert.StartsWith("Cannot convert ISO → GDI", Convert(iso, "GDI").Job.Error);
        Assert.Equal("Unhandled conversion route: CUE → BIN/CUE", Convert(cue, "BIN/CUE").Job.Error);
        var broken = Convert(_dir.Write("bad/broken.cso", [.. "CISO"u8, .. new byte[8000]]), "ISO");
        Assert.False(broken.Ok);
        Assert.StartsWith("Process failed (code 1): Error while processing", broken.Job.Error);
    }

    [Fact]
    public void XdeltaPatchesAreBuiltAndAppliedAndXdelta1IsRefused()
    {
        var original = new byte[100_000];
        new Random(1).NextBytes(original);
        var modified = (byte[])original.Clone();
        Array.Fill(modified, (byte)9, 5000, 500);
        var orig = _dir.Write("xd/rom.bin", original);
        var patch = _dir.PathOf("xd/p.xdelta");

        PatchBuilder.Build(orig, _dir.Write("xd/mod.bin", modified), patch, "xdelta");
        var report = RomPatcher.Apply(patch, orig, _dir.PathOf("xd/out.bin"));

        Assert.Equal(modified, File.ReadAllBytes(_dir.PathOf("xd/out.bin")));
        Assert.Equal("VCDIFF integrity", report.Checks[^1].Label);
        var old = _dir.Write("xd/old.xdelta", Discs.Text("%XDELTA%0123456789"));
        Assert.Equal("XDelta1 patches are not supported.", Assert.Throws<PatchException>(() => RomPatcher.Apply(old, orig, _dir.PathOf("xd/o"))).Message);
    }

    [Fact]
    public void DcpWithXdeltaDiffsIsAppliedToTheDiscFolder()
    {
        var big = new byte[50_000];
        new Random(2).NextBytes(big);
        _dir.Write("dc/orig/1ST_READ.BIN", big);
        big[100] ^= 0xFF;
        _dir.Write("dc/mod/1ST_READ.BIN", big);
        var dcp = _dir.PathOf("dc/patch.dcp");

        PatchBuilder.Build(_dir.PathOf("dc/orig"), _dir.PathOf("dc/mod"), dcp, "DCP");
        var result = new DcpPatcher().Apply(dcp, _dir.PathOf("dc/orig"), _dir.PathOf("dc/out"));

        using (var zip = ZipFile.OpenRead(dcp))
            Assert.Equal("xdelta/1ST_READ.BIN.xdelta", Assert.Single(zip.Entries).FullName);
        Assert.True(result.Success, result.Error);
        Assert.Equal((1, 1), (result.XdeltaApplied, result.FilesPatched));
        Assert.Equal(big, File.ReadAllBytes(_dir.PathOf("dc/out/1ST_READ.BIN")));
    }

    [Fact]
    public void SspBuiltFromTwoBinsGivesTheOriginalTheModifiedFiles()
    {
        var first = new byte[3000];
        var second = new byte[5000];
        new Random(4).NextBytes(first);
        new Random(5).NextBytes(second);
        byte[] Bin(byte[] a, byte[] b) => Discs.Raw(Discs.Iso("SEGA SEGASATURN", ("0.BIN", a), ("1ST_READ.BIN", b)));
        var changed = (byte[])second.Clone();
        Array.Fill(changed, (byte)0x42, 1000, 200);
        var orig = _dir.Write("ssp/orig.bin", Bin(first, second));
        var ssp = _dir.PathOf("ssp/patch.ssp");

        new SspBuilder(orig, _dir.Write("ssp/mod.bin", Bin(first, changed)), ssp).Build();
        var output = RomPatcher.ApplySsp(ssp, orig);

        Assert.Equal(orig, output);
        var files = Iso9660Reader.ReadRootDir(orig);
        Assert.Equal(changed, Iso9660Reader.ReadIsoFile(orig, files["1ST_READ.BIN"].Lba, files["1ST_READ.BIN"].Size));
        Assert.Equal(first, Iso9660Reader.ReadIsoFile(orig, files["0.BIN"].Lba, files["0.BIN"].Size));
        Assert.Throws<PatchException>(() => RomPatcher.ApplySsp(ssp, orig));
    }
}

[Collection("AppConfig")]
public sealed class MissingToolTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose()
    {
        AppConfig.ConfigDirectoryOverride = TestSetup.ConfigDir;
        _dir.Dispose();
    }

    [Fact]
    public void AToolThatIsNotThereFailsTheJobWithToolNotFound()
    {
        AppConfig.ConfigDirectoryOverride = _dir.PathOf("config");
        AppConfig.SaveConfig(new Dictionary<string, string> { ["maxcso"] = _dir.PathOf("missing/maxcso.exe") });

        var result = ConverterTests.Convert(_dir.Write("game.iso", new byte[4096]), "CSO");

        Assert.False(result.Ok);
        Assert.StartsWith("Tool not found: \"maxcso.exe\"", result.Job.Error);
    }
}
