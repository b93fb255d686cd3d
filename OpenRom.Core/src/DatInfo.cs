/*
 * Describes a DAT file by header name, detected source, game count and URL, plus its stored
 * location once known; ToJson flattens it into a string-keyed map where "system" repeats the name
 * and "stored_path" appears only when a path is set.
 */
namespace OpenRom.Core;

public sealed class DatInfo
{
    public required string Name { get; init; }
    public required string Source { get; init; }
    public required int GameCount { get; init; }
    public required string Url { get; init; }
    public string? StoredPath { get; set; }

    public Dictionary<string, object> ToJson()
    {
        var json = new Dictionary<string, object>
        {
            ["name"] = Name,
            ["source"] = Source,
            ["system"] = Name,
            ["game_count"] = GameCount,
            ["url"] = Url
        };
        if (StoredPath != null)
            json["stored_path"] = StoredPath;
        return json;
    }
}
