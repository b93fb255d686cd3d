/*
 * Holds one file's scan outcome: its path and name, CRC, match details from the DAT, and any
 * error.
 */
namespace OpenRom.Core;

public sealed class RomScanResult
{
    public required string FilePath { get; init; }
    public required string FileName { get; init; }
    public bool Matched { get; set; }

    /// <summary>
    /// Keeps the current name unless matched with a non-empty RomName; e.g. "game.sfc" matched to
    /// "Game (USA).sfc" suggests the latter.
    /// </summary>
    public string SuggestedFileName => Matched && RomName.Length != 0 ? RomName : FileName;

    public string Crc32 { get; set; } = string.Empty;
    public string CanonicalName { get; set; } = string.Empty;
    public string RomName { get; set; } = string.Empty;
    public string DatSource { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}
