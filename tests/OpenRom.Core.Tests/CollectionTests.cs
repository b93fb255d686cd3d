namespace OpenRom.Core.Tests;

/// <summary>The renamer (DAT files) and the 1G1R cleaner.</summary>
public sealed class CollectionTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    private string Dat(string name, params (string Game, string Rom, byte[] Data)[] games) => _dir.Write(name,
        "<?xml version=\"1.0\"?>\n<!DOCTYPE datafile SYSTEM \"x.dtd\">\n<datafile><header><name>Test - Set</name><url>https://no-intro.example</url></header>\n" +
        string.Concat(games.Select(g =>
            $"<game name=\"{g.Game}\"><description>{g.Game}</description><rom name=\"{g.Rom}\" size=\"{g.Data.Length}\" crc=\"{RomRenamer.GetCrc32(g.Data):x8}\"/></game>\n")) +
        "</datafile>\n");

    [Fact]
    public void RenamerImportsDatsScansAndRenames()
    {
        byte[] alpha = [1, 2, 3], beta = [4, 5, 6, 7];
        var dat = Dat("set.dat", ("Alpha", "Alpha (USA).gba", alpha), ("Beta", "../Beta (USA).gba", beta));
        _dir.Write("roms/a.gba", alpha);
        _dir.Write("roms/b.gba", beta);
        _dir.Write("roms/c.gba", [9]);

        var stored = RomRenamer.ImportDat(dat);
        try
        {
            var listed = Assert.Single(RomRenamer.ListDats(), d => d.StoredPath == stored.StoredPath);
            Assert.Equal(("Test - Set", "No-Intro", 2), (listed.Name, listed.Source, listed.GameCount));

            var scan = RomRenamer.ScanFolder(_dir.PathOf("roms"), [stored.StoredPath!]);
            Assert.Equal([true, true, false], scan.Select(r => r.Matched));
            Assert.Equal(("Alpha", "No-Intro"), (scan[0].CanonicalName, scan[0].DatSource));

            var preview = RomRenamer.RenameRoms(scan, dryRun: true);
            Assert.True(File.Exists(_dir.PathOf("roms/a.gba")));
            var renamed = RomRenamer.RenameRoms(scan, dryRun: false);

            Assert.Equal([true, false], preview.Select(r => r.Success));
            Assert.True(File.Exists(_dir.PathOf("roms/Alpha (USA).gba")));
            Assert.StartsWith("Invalid target name", renamed[1].Error);
            Assert.True(File.Exists(_dir.PathOf("roms/b.gba")));
        }
        finally
        {
            RomRenamer.RemoveDat(stored.StoredPath!);
        }
        Assert.DoesNotContain(RomRenamer.ListDats(), d => d.StoredPath == stored.StoredPath);
    }

    [Fact]
    public void OneGameOneRomKeepsThePreferredRegionAndRevision()
    {
        var folder = _dir.PathOf("1g1r");
        foreach (var name in new[] { "Game (Europe).gba", "Game (USA).gba", "Game (USA) (Rev 1).gba", "Other (Japan).gba", "Other (Japan) [b].gba" })
            _dir.Write("1g1r/" + name, [0]);

        var preview = OneGOneR.Filter(folder, ["USA", "Europe", "Japan"], dryRun: true);
        Assert.True(File.Exists(Path.Combine(folder, "Game (Europe).gba")));

        var summary = OneGOneR.Filter(folder, ["USA", "Europe", "Japan"]);

        Assert.Equal((5, 2, 3), (summary.TotalFiles, summary.KeptCount, summary.MovedCount));
        Assert.Equal(["Game (USA) (Rev 1).gba", "Other (Japan).gba"], summary.Results.Where(r => r.IsWinner).Select(r => r.FileName));
        Assert.Equal(preview.Results.Select(r => r.FileName), summary.Results.Select(r => r.FileName));
        Assert.True(File.Exists(Path.Combine(folder, "_duplicates", "Game (Europe).gba")));
        Assert.Equal(2, Directory.GetFiles(folder).Length);
    }
}
