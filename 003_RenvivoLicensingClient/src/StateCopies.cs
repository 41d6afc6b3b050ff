/*
 * Reads and writes the copies of a service's state record: its own JSON file in its folder (when
 * it has one) and one copy in each anchor. Copies that are missing or unreadable are skipped, and
 * writes never throw, so a lost or damaged copy only means the others decide.
 */
using System.Text.Json;

namespace Renvivo.Licensing.Client;

internal static class StateCopies
{
    /// <summary>Every readable copy, the file's first; anchorsFound counts the anchors that held one.</summary>
    public static List<JsonElement> Read(string? file, IEnumerable<IStateAnchor> anchors, out int anchorsFound)
    {
        var copies = new List<JsonElement>();
        if (file is not null && Parse(TryRead(file)) is { } own) copies.Add(own);
        anchorsFound = 0;
        foreach (var anchor in anchors)
        {
            if (Parse(anchor.Read()) is not { } copy) continue;
            copies.Add(copy);
            anchorsFound++;
        }
        return copies;
    }

    public static void Write(string? file, IEnumerable<IStateAnchor> anchors, object record)
    {
        var json = JsonSerializer.Serialize(record);
        if (file is not null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, json);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        foreach (var anchor in anchors) anchor.Write(json);
    }

    /// <summary>The day held under <paramref name="name"/> ("yyyy-MM-dd"), or null.</summary>
    public static DateOnly? Day(JsonElement record, string name)
        => record.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
           && DateOnly.TryParseExact(v.GetString(), "yyyy-MM-dd", out var d) ? d : null;

    public static string Text(DateOnly day) => day.ToString("yyyy-MM-dd");

    private static string? TryRead(string file)
    {
        try { return File.Exists(file) ? File.ReadAllText(file) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static JsonElement? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }
}
