/*
 * Immutable record of one DAT ROM entry with its hashes, size and source label.
 */
namespace OpenRom.Core;

public sealed record DatEntry(
    string Name,
    string Description,
    string RomName,
    long Size,
    string Md5,
    string Sha1,
    string Crc,
    string Source = "");
