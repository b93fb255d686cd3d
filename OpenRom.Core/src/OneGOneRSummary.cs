namespace OpenRom.Core;

/// <summary>
/// One file seen by OneGOneR.Filter. DestinationPath is set only for duplicates.
/// </summary>
public sealed class OneGOneRFileResult
{
    public required string OriginalPath { get; init; }
    public required string FileName { get; init; }
    public required string CleanTitle { get; init; }
    public bool IsWinner { get; init; }
    public string? DestinationPath { get; init; }
    public string Reason { get; init; } = string.Empty;
}

public sealed class OneGOneRSummary
{
    public int TotalFiles { get; init; }
    public int KeptCount { get; init; }
    public int MovedCount { get; init; }
    public List<OneGOneRFileResult> Results { get; init; } = new();
}
