/*
 * Holds one queued compression task: the source file, output folder, format and level, and whether
 * to delete the source. Format and level are lowercased on init and default to zip and normal.
 * Status, Progress and Error are mutable so the task's state can be tracked.
 */
namespace OpenRom.Core;

public sealed class CompressionJob
{
    private readonly string _format = "zip";
    private readonly string _level = "normal";

    public required string FilePath { get; init; }
    public required string OutputDir { get; init; }
    public string Format { get => _format; init => _format = value.ToLowerInvariant(); }
    public string Level { get => _level; init => _level = value.ToLowerInvariant(); }
    public bool DeleteSource { get; init; }
    public string Status { get; set; } = "Queued";
    public double Progress { get; set; }
    public string? Error { get; set; }
}
