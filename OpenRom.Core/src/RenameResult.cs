/*
 * Outcome of one rename: source and target paths, whether it succeeded, and any error text.
 */
namespace OpenRom.Core;

public sealed class RenameResult
{
    public required string OriginalPath { get; init; }
    public required string NewPath { get; init; }
    public bool Success { get; set; }
    public string Error { get; set; } = string.Empty;
}
