/*
 * Tests for disc image detection, which build small synthetic discs in a temporary directory and
 * check what Detector, TocSheet and GdiReader report about them. The shared TempDir is released in
 * Dispose. Images come from the Discs helpers: cooked 2048-byte ISO data, raw 2352-byte sectors
 * wrapped around that data, and audio sectors. The tests also cover cue, toc and gdi sheets that
 * point at those files.
 */
namespace OpenRom.Core.Tests;

public sealed class DetectionTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Both volumes carry the same label, so the BOOT key in SYSTEM.CNF is what tells PS1 from PS2.
    /// This disc uses BOOT and the next one uses BOOT2.
    /// </summary>
    private static byte[] Ps1Iso() => Discs.Iso("PLAYSTATION", ("SYSTEM.CNF", Discs.Text("BOOT = cdrom:\\SLUS_000.01;1\r\n")));

    private static byte[] Ps2Iso() => Discs.Iso("PLAYSTATION", ("SYSTEM.CNF", Discs.Text("BOOT2 = cdrom0:\\SLUS_200.01;1\r\n")));

    [Fact]
    public void DetectFolderReportsFormatPlatformAndSizeOfSupportedFiles()
    {
        var folder = Path.Combine(_dir.Root, "queue");
        var iso = Ps2Iso();
        var bin = Discs.Raw(Ps1Iso());
        _dir.Write("queue/game.iso", iso);
        _dir.Write("queue/Hawk's disc.bin", bin);
        _dir.Write("queue/Hawk's disc.cue", "FILE \"Hawk's disc.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n");
        _dir.Write("queue/notes.txt", "not a disc");

        // The results are keyed by bare file name, so each file must appear only once.
        var results = Detector.DetectFolder(folder).ToDictionary(r => r.FileName!);

        // notes.txt yields no entry, so only the iso, bin and cue are reported.
        Assert.Equal(3, results.Count);
        Assert.Equal(("ISO", "PS2", (long)iso.Length), (results["game.iso"].Format, results["game.iso"].Platform, results["game.iso"].SizeBytes));
        Assert.Equal("64.0 KB", results["game.iso"].SizeStr);
        // The cue entry reports the platform and size of the bin it names, not of its own text.
        Assert.Equal(("CUE", "PS1", (long)bin.Length), (results["Hawk's disc.cue"].Format, results["Hawk's disc.cue"].Platform, results["Hawk's disc.cue"].SizeBytes));
        // The bin records the full path of its sheet. The apostrophe in the name checks that the
        // quoted FILE name still matches.
        Assert.Equal(Path.Combine(folder, "Hawk's disc.cue"), results["Hawk's disc.bin"].PairedCue);
        Assert.Equal(["CHD", "CSO", "ECM", "XISO", "RVZ", "NKIT"], results["game.iso"].ValidTargets);
    }

    [Fact]
    public void CueIndexOffsetLocatesTheDataTrack()
    {
        // 150 sectors is two seconds at 75 frames a second. INDEX 01 at 00:02:00 therefore tells
        // the detector to read from frame 150, past the blank pregap.
        var pregap = new byte[150 * 2048];
        _dir.Write("idx/disc.bin", Discs.Raw([.. pregap, .. Ps1Iso()]));
        var cue = _dir.Write("idx/disc.cue", "FILE \"disc.bin\" BINARY\n  TRACK 01 MODE2/2352\n    INDEX 00 00:00:00\n    INDEX 01 00:02:00\n");

        Assert.Equal("PS1", Detector.DetectFile(cue).Platform);
    }

    [Fact]
    public void LooseBinIsScannedForItsDataTrackAfterAudio()
    {
        // Twenty audio sectors come before the data, and no sheet exists, so the detector has to
        // search the file for the data track.
        var bin = _dir.Write("loose/mixed.bin", [.. Discs.Audio(20), .. Discs.Raw(Ps1Iso())]);

        var result = Detector.DetectFile(bin);

        Assert.Equal(("BIN", "PS1"), (result.Format, result.Platform));
        Assert.Null(result.PairedCue);
    }

    [Fact]
    public void ScrambledAndByteSwappedSectorsAreRead()
    {
        var user = new byte[20 * 2048];
        // The Saturn header text sits at the start of the first user sector.
        Discs.Text("SEGA SEGASATURN ").CopyTo(user, 0);
        var clear = Discs.Raw(user);

        var scrambled = (byte[])clear.Clone();
        var table = ScrambleTable();
        // Bytes 12 to 2351 of each sector are XORed with the table, which leaves the 12-byte sync
        // pattern readable. The table's 2340 bytes equal 2352 minus 12.
        for (int sector = 0; sector < scrambled.Length; sector += 2352)
            for (int k = 12; k < 2352; k++) scrambled[sector + k] ^= table[k - 12];

        var swapped = (byte[])clear.Clone();
        // Swaps every adjacent byte pair, as on discs dumped with the wrong byte order.
        for (int i = 0; i + 1 < swapped.Length; i += 2) (swapped[i], swapped[i + 1]) = (swapped[i + 1], swapped[i]);

        Assert.Equal("Saturn", Detector.DetectFile(_dir.Write("sat/clear.bin", clear)).Platform);
        Assert.Equal("Saturn", Detector.DetectFile(_dir.Write("sat/scrambled.bin", scrambled)).Platform);
        Assert.Equal("Saturn", Detector.DetectFile(_dir.Write("sat/swapped.bin", swapped)).Platform);
    }

    /// <summary>The CD scrambler: a 15-bit shift register seeded with 1, low bit first.</summary>
    private static byte[] ScrambleTable()
    {
        var table = new byte[2340];
        int seed = 1;
        for (int i = 0; i < table.Length; i++)
            for (int j = 0; j < 8; j++)
            {
                // Each byte gathers eight register outputs, with the first one in bit 0.
                table[i] |= (byte)((seed & 1) << j);
                // The feedback bit is bit 0 XOR bit 1, shifted into bit 14. For seed 1 this gives
                // 1 ^ 0 = 1, so the next seed is 0x4000.
                seed = (seed >> 1) | (((seed ^ (seed >> 1)) & 1) << 14);
            }
        return table;
    }

    [Fact]
    public void TocPregapHeldInTheFileIsSkippedAndRepaired()
    {
        var cooked = Ps1Iso();
        var sectors = 150 + cooked.Length / 2048;
        _dir.Write("toc/disc.bin", Discs.Raw([.. new byte[150 * 2048], .. cooked]));
        // The length is written as 00:seconds:frames. For example, 182 sectors would be 00:02:32.
        var toc = _dir.Write("toc/disc.toc",
            $"CD_ROM\n\nTRACK MODE1_RAW\nZERO 00:02:00\nDATAFILE \"disc.bin\" #0 00:{sectors / 75:00}:{sectors % 75:00}\nSTART 00:02:00\n");

        var track = Assert.Single(TocSheet.Parse(toc));
        // The pregap lies inside the file, so the track starts 150 × 2352 = 352800 bytes in and
        // holds only the sectors after it.
        Assert.Equal((150L * 2352, (long?)(sectors - 150)), (track.Offset, track.Frames));
        // Repair writes that byte offset into DATAFILE and shortens the length by the 150 skipped
        // sectors.
        Assert.Contains($"DATAFILE \"disc.bin\" #352800 00:00:{sectors - 150:00}", TocSheet.Repair(toc));
        var result = Detector.DetectFile(toc);
        Assert.Equal(("TOC", "PS1"), (result.Format, result.Platform));
    }

    [Fact]
    public void ADroppedTrackFindsTheSheetThatNamesIt()
    {
        var inCue = _dir.Write("sets/Track 01.bin", Discs.Raw(Ps1Iso()));
        var inToc = _dir.Write("sets/data.bin", Discs.Raw(Ps1Iso()));
        var loose = _dir.Write("sets/loose.bin", Discs.Raw(Ps1Iso()));
        var cue = _dir.Write("sets/Game.cue", "FILE \"Track 01.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n");
        var toc = _dir.Write("sets/Game.toc", "CD_ROM\nTRACK MODE1_RAW\nDATAFILE \"data.bin\"\n");
        var inGdi = _dir.Write("sets/track02.raw", Discs.Audio(1));
        var gdi = _dir.Write("sets/Game.gdi", "1\n1 0 0 2352 track02.raw 0\n");

        Assert.Equal(cue, Detector.FindCueFor(inCue));
        // The cue search ignores toc sheets, so only TocSheet finds the sheet that names data.bin.
        Assert.Equal((null, toc), (Detector.FindCueFor(inToc), TocSheet.FindFor(inToc)));
        Assert.Equal(gdi, GdiReader.FindFor(inGdi));
        // loose.bin is named by no sheet, so all three lookups return null.
        Assert.Equal((null, null, null), (Detector.FindCueFor(loose), TocSheet.FindFor(loose), GdiReader.FindFor(loose)));
    }

    [Fact]
    public void CommandPreviewFillsTheRouteTemplate()
    {
        Assert.Equal("chdman extractcd -i \"game.chd\" -o \"game.cue\"", Detector.GetCommandPreview("CHD", "BIN/CUE", "game.chd"));
        // Format names match regardless of case. The output name is the input's stem plus the
        // target extension.
        Assert.Equal("chdman createcd -i \"game.cue\" -o \"game.chd\"", Detector.GetCommandPreview("bin", "chd", "game.bin"));
        Assert.Equal("extract-xiso -x \"game.xiso\" -d \"game.files\"", Detector.GetCommandPreview("XISO", "Files", "game.xiso"));
        // The output goes to the input's directory.
        Assert.Equal("xgdtool --xiso \"box/game.cci\" \"box\"", Detector.GetCommandPreview("CCI", "ISO", "box/game.cci"));
        // With no file name, the preview shows only the route.
        Assert.Equal("GCZ -> WUA", Detector.GetCommandPreview("GCZ", "WUA"));
    }
}
