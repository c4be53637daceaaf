using System;
using System.Collections.Generic;
using System.Text;

namespace RealView.Core;

/// <summary>
/// A small shutdown record kept as plain key=value text, so the next launch can
/// explain how the last one ended. A marker left in the "running" state means
/// the process ended without running managed shutdown code.
/// </summary>
public sealed record SessionMarker
{
    public string State { get; init; } = "";
    public string Started { get; init; } = "";
    public string Seen { get; init; } = "";
    public MemoryLevel Memory { get; init; } = MemoryLevel.Ok;
    public string MemoryText { get; init; } = "";
    public string TopApps { get; init; } = "";

    /// <summary>
    /// The comparison is case-sensitive: only exactly "running" counts.
    /// </summary>
    public bool Running => State == "running";

    public string Format()
    {
        var sb = new StringBuilder(256);
        // Clean keeps each value on one line, so a value cannot add another key.
        sb.Append("state=").Append(Clean(State)).Append('\n');
        sb.Append("started=").Append(Clean(Started)).Append('\n');
        sb.Append("seen=").Append(Clean(Seen)).Append('\n');
        // Memory is written as its enum name, which Parse reads back.
        sb.Append("memory=").Append(Memory).Append('\n');
        sb.Append("memory_text=").Append(Clean(MemoryText)).Append('\n');
        sb.Append("top_apps=").Append(Clean(TopApps)).Append('\n');
        return sb.ToString();
    }

    /// <summary>Null when there is no valid marker (first run, or it is unreadable).</summary>
    public static SessionMarker? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string raw in text.Split('\n'))
        {
            // Both \n and \r\n line ends are accepted.
            string line = raw.TrimEnd('\r');
            int equals = line.IndexOf('=');
            // Lines with no '=' or an empty key are skipped. A value may itself contain '=', and a
            // repeated key keeps its last value.
            if (equals <= 0) continue;
            values[line.Substring(0, equals)] = line.Substring(equals + 1);
        }
        // Without a state line, the text is not taken as a marker.
        if (!values.TryGetValue("state", out string? state)) return null;
        // A missing or unknown memory value fails TryParse below and reads as Ok.
        values.TryGetValue("memory", out string? memory);
        return new SessionMarker
        {
            State = state,
            Started = Get(values, "started"),
            Seen = Get(values, "seen"),
            Memory = System.Enum.TryParse(memory, out MemoryLevel level) ? level : MemoryLevel.Ok,
            MemoryText = Get(values, "memory_text"),
            TopApps = Get(values, "top_apps"),
        };
    }

    static string Get(Dictionary<string, string> values, string key) =>
        values.TryGetValue(key, out string? v) ? v : "";

    static string Clean(string? s) => (s ?? "").Replace('\n', ' ').Replace('\r', ' ');
}
