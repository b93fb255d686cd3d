/*
 * Tests the tools that work on files: zip compression and extraction, M3U playlists, CUE
 * generation, BIN merging and header removal. Each test writes its inputs into its own TempDir and
 * calls the tool directly. It then checks the files the tool writes, progress reports and error
 * text. Disc images come from the Discs helpers, so sector contents and sizes are exact.
 */
using System.IO.Compression;

namespace OpenRom.Core.Tests;

/// <summary>The Tools screen: compressor, M3U, CUE generator, BIN merger, header remover.</summary>
public sealed class ToolsTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void CompressorZipsAFolderAndExtractsItBack()
    {
        _dir.Write("game/disc.bin", new byte[5000]);
        _dir.Write("game/sub/readme.txt", "hello");
        var progress = new List<double>();
        // The callback receives every progress value, and the test checks that the last one is
        // 100.
        var compressor = new Compressor(onProgress: (_, pct) => progress.Add(pct));
        // Compressing a folder writes out/game.zip, named after the folder, and the archive keeps
        // the folder as its top entry, so extraction recreates back/game/.
        var zip = new CompressionJob { FilePath = _dir.PathOf("game"), OutputDir = _dir.PathOf("out"), Level = "Ultra" };

        Assert.True(compressor.Compress(zip));
        var archive = _dir.PathOf("out/game.zip");
        var unzip = new CompressionJob { FilePath = archive, OutputDir = _dir.PathOf("back"), Format = "extract" };
        Assert.True(compressor.Compress(unzip));

        Assert.Equal("hello", File.ReadAllText(_dir.PathOf("back/game/sub/readme.txt")));
        Assert.Equal(5000, new FileInfo(_dir.PathOf("back/game/disc.bin")).Length);
        Assert.Equal(("Done", 100.0), (unzip.Status, progress[^1]));
    }

    [Fact]
    public void CompressorSkipsArchivesAndRefusesEntriesOutsideTheFolder()
    {
        var chd = _dir.Write("skip/game.chd", new byte[10]);
        // A .chd file is treated as already compressed: Compress returns true, records the reason
        // in Error and leaves the source in place even with DeleteSource set.
        var skipped = new CompressionJob { FilePath = chd, OutputDir = _dir.PathOf("skip"), DeleteSource = true };
        Assert.True(new Compressor().Compress(skipped));
        Assert.Equal("Skipped (already compressed)", skipped.Error);
        Assert.True(File.Exists(chd));

        var evil = _dir.PathOf("evil.zip");
        using (var zip = ZipFile.Open(evil, ZipArchiveMode.Create))
            using (var stream = zip.CreateEntry("../escaped.txt").Open()) stream.WriteByte(1);
        var job = new CompressionJob { FilePath = evil, OutputDir = _dir.PathOf("x"), Format = "extract" };
        // The extraction fails with a "Zip Slip" error, and nothing is written outside the output
        // folder.
        Assert.False(new Compressor().Compress(job));
        Assert.Contains("Zip Slip", job.Error);
        Assert.False(File.Exists(_dir.PathOf("escaped.txt")));
    }

    [Fact]
    public void M3uListsDiscsInOrderRelativeOrAbsolute()
    {
        var discs = new[] { _dir.Write("m3u/Game (Disc 1).chd", [1]), _dir.Write("m3u/Game (Disc 2).chd", [2]) };

        // Relative mode writes paths relative to the playlist's folder; absolute mode writes full
        // paths and creates lists/new along the way.
        var relative = M3uGenerator.GenerateM3u(discs, _dir.PathOf("m3u/Game.m3u"), true);
        var absolute = M3uGenerator.GenerateM3u(discs, _dir.PathOf("lists/new/Game.m3u"), false);

        Assert.Equal(["Game (Disc 1).chd", "Game (Disc 2).chd"], File.ReadAllLines(relative));
        Assert.Equal(discs, File.ReadAllLines(absolute));
    }

    [Fact]
    public void CueGeneratorReadsTheSectorModeThenFallsBackOnSize()
    {
        var mode1 = _dir.Write("cue/mode1.bin", Discs.Raw(new byte[4096]));
        var cooked = _dir.Write("cue/cooked.bin", new byte[2048 * 3]);

        // mode1.bin has a sync pattern and mode byte 1 in its sectors; cooked.bin has no sync and
        // is 6144 bytes, a multiple of 2048 but not of 2352, so the size rule applies.
        Assert.Equal("MODE1/2352", CueGenerator.DetectBinMode(mode1));
        Assert.Equal("MODE1/2048", CueGenerator.DetectBinMode(cooked));
        var cue = CueGenerator.GenerateCue(mode1, _dir.PathOf("cue/out"));
        Assert.Equal("FILE \"mode1.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n", File.ReadAllText(cue));
    }

    [Fact]
    public void BinMergerJoinsTracksAndShiftsTheirIndexes()
    {
        // Track 1 is 450 raw sectors and track 2 is 75 audio sectors, so the merged file holds 525
        // sectors.
        _dir.Write("merge/t1.bin", Discs.Raw(new byte[450 * 2048]));
        _dir.Write("merge/t2.bin", Discs.Audio(75));
        var cue = _dir.Write("merge/game.cue",
            "FILE \"t1.bin\" BINARY\n  TRACK 01 MODE2/2352\n    INDEX 01 00:00:00\n" +
            "FILE \"t2.bin\" BINARY\n  TRACK 02 AUDIO\n    INDEX 00 00:00:00\n    INDEX 01 00:00:10\n");
        var progress = new List<double>();

        var result = BinMerger.MergeBins(cue, _dir.PathOf("merged"), progress.Add);

        Assert.Equal(525L * 2352, new FileInfo(result.MergedBinPath).Length);
        // Track 2 starts 450 frames into the merged file, which is exactly 6 seconds, so 00:00:00
        // becomes 00:06:00 and 00:00:10 becomes 00:06:10.
        Assert.Equal(
            "FILE \"game_merged.bin\" BINARY\n  TRACK 01 MODE2/2352\n    INDEX 01 00:00:00\n" +
            "  TRACK 02 AUDIO\n    INDEX 00 00:06:00\n    INDEX 01 00:06:10\n",
            File.ReadAllText(result.MergedCuePath));
        Assert.Equal(100, progress[^1]);

        // Two tracks under one FILE line share its bytes: the file is copied once.
        var shared = _dir.Write("merge/shared.cue",
            "FILE \"t1.bin\" BINARY\n  TRACK 01 MODE2/2352\n    INDEX 01 00:00:00\n  TRACK 02 MODE2/2352\n    INDEX 01 00:04:00\n" +
            "FILE \"t2.bin\" BINARY\n  TRACK 03 AUDIO\n    INDEX 01 00:00:00\n");
        var sharedResult = BinMerger.MergeBins(shared, _dir.PathOf("merged"));
        Assert.Equal(525L * 2352, new FileInfo(sharedResult.MergedBinPath).Length);
        // Track 2 stays at 00:04:00 because t1.bin was not moved, and track 3 starts after
        // t1.bin's 450 sectors, at 00:06:00.
        Assert.EndsWith("  TRACK 02 MODE2/2352\n    INDEX 01 00:04:00\n  TRACK 03 AUDIO\n    INDEX 01 00:06:00\n",
            File.ReadAllText(sharedResult.MergedCuePath));

        File.Delete(_dir.PathOf("merge/t2.bin"));
        // A missing track file raises FileNotFoundException, and the output folder is left without
        // any files.
        Assert.Throws<FileNotFoundException>(() => BinMerger.MergeBins(cue, _dir.PathOf("merged2")));
        Assert.False(Directory.EnumerateFiles(_dir.PathOf("merged2")).Any());
    }

    [Fact]
    public void HeaderRemoverStripsAnInesHeaderAndKeepsABackupInPlace()
    {
        // The "NES" magic, 0x1A and 12 more bytes form a 16-byte header in front of 32768 bytes of
        // data.
        var rom = _dir.Write("hdr/game.nes", [0x4E, 0x45, 0x53, 0x1A, .. new byte[12], .. Enumerable.Repeat((byte)7, 32768)]);

        Assert.Equal(new HeaderInfo("NES", 16, true, "certain"), HeaderRemover.DetectHeader(rom));
        // Given an output folder, the tool writes a stripped copy there and leaves the source at
        // 32784 bytes.
        var copy = HeaderRemover.RemoveHeader(rom, _dir.PathOf("hdr/out"));
        Assert.Equal(32768, new FileInfo(copy).Length);
        Assert.Equal(32784, new FileInfo(rom).Length);

        // With no output folder the file is stripped in place, and a .bak copy keeps the original
        // 32784 bytes.
        HeaderRemover.RemoveHeader(rom, null);
        Assert.Equal(32768, new FileInfo(rom).Length);
        Assert.Equal(32784, new FileInfo(rom + ".bak").Length);
        Assert.False(HeaderRemover.DetectHeader(rom)!.HasHeader);
    }

    [Fact]
    public void SnesInternalHeaderDecidesOverTheSizeRule()
    {
        var image = new byte[512 + 65536];
        // A valid LoROM header at 0x7FC0 behind a 512-byte copier header: checksum 0xEDCB, complement 0x1234.
        image[512 + 0x7FDC] = 0xCB; image[512 + 0x7FDD] = 0xED; image[512 + 0x7FDE] = 0x34; image[512 + 0x7FDF] = 0x12;
        var headered = _dir.Write("snes/a.sfc", image);
        var odd = _dir.Write("snes/b.smc", new byte[1000]);

        Assert.Equal(new HeaderInfo("SNES", 512, true, "certain"), HeaderRemover.DetectHeader(headered));
        // A 1000-byte file is not 512 bytes past a multiple of 1024, and it holds no valid
        // internal header, so no header is assumed.
        Assert.Equal(new HeaderInfo("SNES", 0, false, "unlikely"), HeaderRemover.DetectHeader(odd));
    }
}
