/*
 * Tests the Dreamcast tools: building a DCP patch from two folder trees, applying it to a copy,
 * editing IP.BIN fields and reading GDI track lists. Every test starts from the same synthetic
 * IP.BIN that IpBin() builds. The DCP test checks what goes into the zip and what the patcher
 * writes out. It also checks that the source disc folder is left untouched.
 */
using System.IO.Compression;

namespace OpenRom.Core.Tests;

/// <summary>DCP patches, IP.BIN and GDI files.</summary>
public sealed class DreamcastTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    private static byte[] IpBin()
    {
        // Only the first 128 bytes get text (space padded); the rest stays zero, which the
        // round-trip test relies on to prove that bytes past 128 are left alone.
        var ip = new byte[IpBinEditor.IpBinSize];
        Array.Fill(ip, (byte)' ', 0, 128);
        foreach (var (offset, text) in new[] { (0, "SEGA SEGAKATANA"), (16, "SEGA ENTERPRISES"), (32, "T-00000"), (42, "V1.000"),
                     (48, "20000101"), (56, "1ST_READ"), (80, "J"), (88, "00000001"), (96, "GAME TITLE") })
            Discs.Text(text).CopyTo(ip, offset);
        return ip;
    }

    [Fact]
    public void VerbatimDcpBuiltFromTwoFoldersPatchesACopyOfTheDisc()
    {
        _dir.Write("orig/1ST_READ.BIN", [1, 2, 3]);
        _dir.Write("orig/DATA/LEVEL.DAT", [4, 5]);
        _dir.Write("orig/IP.BIN", IpBin());
        _dir.Write("mod/1ST_READ.BIN", [1, 2, 3]);
        _dir.Write("mod/DATA/LEVEL.DAT", [9, 9, 9]);
        _dir.Write("mod/DATA/NEW.DAT", [7]);
        var ip = IpBin();
        ip[80] = (byte)'U';
        _dir.Write("mod/IP.BIN", ip);
        var dcp = _dir.PathOf("patch.dcp");

        // With useXdelta off, changed and new files go into the zip as whole copies.
        new DcpBuilder(_dir.PathOf("orig"), _dir.PathOf("mod"), dcp, useXdelta: false).Build();
        var result = new DcpPatcher().Apply(dcp, _dir.PathOf("orig"), _dir.PathOf("patched"));

        using (var zip = ZipFile.OpenRead(dcp))
            Assert.Equal(["DATA/LEVEL.DAT", "DATA/NEW.DAT", "bootsector/IP.BIN"], zip.Entries.Select(e => e.FullName));
        Assert.True(result.Success, result.Error);
        // FilesPatched counts LEVEL.DAT and NEW.DAT; the boot sector is reported separately
        // through IpBinReplaced.
        Assert.Equal((2, true), (result.FilesPatched, result.IpBinReplaced));
        Assert.Equal([9, 9, 9], File.ReadAllBytes(_dir.PathOf("patched/DATA/LEVEL.DAT")));
        Assert.Equal(ip, File.ReadAllBytes(_dir.PathOf("patched/IP.BIN")));
        // The patch is applied to a copy in the output folder, so the source disc still holds the
        // old LEVEL.DAT.
        Assert.Equal([4, 5], File.ReadAllBytes(_dir.PathOf("orig/DATA/LEVEL.DAT")));

        var inside = new DcpPatcher().Apply(dcp, _dir.PathOf("orig"), _dir.PathOf("orig/out"));
        Assert.Equal("Output directory must be outside the source disc directory.", inside.Error);
    }

    [Fact]
    public void IpBinIsReadEditedAndWrittenBack()
    {
        var path = _dir.Write("ip/IP.BIN", IpBin());

        var ip = IpBinEditor.Read(path);
        Assert.Equal(("SEGA SEGAKATANA", "T-00000", "GAME TITLE", "J"), (ip["hardware_id"], ip["product_number"], ip["product_name"], ip["region_code"]));
        Assert.Equal(["Japan"], ip.Regions);

        ip["product_name"] = "NEW NAME";
        // SetRegionFree returns the edited object, which is passed straight to SetVgaEnabled, so
        // both edits land on ip before it is written.
        IpBinEditor.SetVgaEnabled(IpBinEditor.SetRegionFree(ip));
        IpBinEditor.Write(ip, _dir.PathOf("ip/OUT.BIN"));
        var back = IpBinEditor.Read(_dir.PathOf("ip/OUT.BIN"));

        // Region-free sets the region code to "JUE", and the VGA edit turns peripherals from
        // "00000001" into "00000011".
        Assert.Equal(("NEW NAME", "JUE", "00000011"), (back["product_name"], back["region_code"], back["peripherals"]));
        Assert.Equal(IpBin()[128..], File.ReadAllBytes(_dir.PathOf("ip/OUT.BIN"))[128..]);
        // A 2048-byte buffer that lacks the expected header text is rejected with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => IpBinEditor.Parse(new byte[2048]));
    }

    [Fact]
    public void GdiTracksAreListedSizedAndIpBinComesFromTheHighDensityTrack()
    {
        var raw = new byte[2352 * 2];
        // IP.BIN is placed at offset 16, just past the 12-byte sync and 4-byte header of the first
        // raw sector.
        IpBin().CopyTo(raw, 16);
        _dir.Write("gdi/track01.bin", new byte[2352]);
        _dir.Write("gdi/Game (Track 3).bin", raw);
        // Track 2's file is never written, so its size reads as 0; track 3's quoted name keeps its
        // spaces and parentheses.
        var gdi = _dir.Write("gdi/game.gdi", "3\n1 0 4 2352 track01.bin 0\n2 450 0 2352 \"track02.raw\" 0\n3 45000 4 2352 \"Game (Track 3).bin\" 0\n");

        var tracks = GdiReader.ParseGdi(gdi);

        // A type field of 4 marks a data track and 0 an audio track.
        Assert.Equal([(1, 0, true, 2352L), (2, 450, false, 0L), (3, 45000, true, 4704L)],
            tracks.Select(t => (t.Number, t.Lba, t.IsData, t.FileSize)));
        Assert.Equal(("track02.raw", "Game (Track 3).bin"), (Path.GetFileName(tracks[1].FileName), Path.GetFileName(tracks[2].FileName)));
        // IP.BIN is read from track 3, the track at LBA 45000, not from track 1.
        Assert.Equal(IpBin(), GdiReader.ExtractIpBinFromGdi(gdi));
        // The detected size adds up only the track files that exist: 2352 + 4704.
        Assert.Equal(2352 + 4704, Detector.DetectFile(gdi).SizeBytes);
    }
}
