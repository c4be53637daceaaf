using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RealView.Core;

/// <summary>
/// Classifies the end of a previous session from its Player.log tail:
/// an out-of-memory failure or a native crash. Pure string scan -- no engine types.
/// </summary>
public static class CrashLog
{
    /// <summary>The failing allocation size, "Trying to allocate: 996147240B".</summary>
    private static readonly Regex AllocSize =
        new(@"Trying to allocate:\s*(\d+)B", RegexOptions.CultureInvariant);

    /// <summary>A native frame line: "0x2ba0280 (libunity.so ...)".</summary>
    private static readonly Regex Frame =
        new(@"^0x[0-9A-Fa-f]+ \(([^)]+)\)", RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Classifies an aborted session. An out-of-memory message wins; otherwise the last
    /// "Crash!!!" marker and the native frame after it are reported.
    /// </summary>
    /// <param name="logTail">Tail of the previous session's Player.log.</param>
    public static CrashFinding Parse(string logTail)
    {
        // Null or empty input yields None rather than throwing.
        if (string.IsNullOrEmpty(logTail)) return CrashFinding.None;
        var oom = logTail.IndexOf("Could not allocate memory: System out of memory!",
            StringComparison.Ordinal);
        if (oom >= 0)
        {
            // The search starts at the out-of-memory message, so a size printed before it in the
            // tail is ignored and the first size after it is used.
            var size = AllocSize.Match(logTail, oom);
            // Worked example: 996147240 bytes / 1048576 = 950.00004, which "0.#" renders as "a 950
            // MB allocation failed". A missing or unparsable size leaves the detail empty but
            // still reports OutOfMemory.
            var extra = size.Success && long.TryParse(size.Groups[1].Value,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var bytes)
                ? $"a {bytes / 1048576.0:0.#} MB allocation failed"
                : "";
            return new CrashFinding(CrashKind.OutOfMemory, extra);
        }
        // LastIndexOf is used so that a tail holding several crashes reports the most recent one.
        var crash = logTail.LastIndexOf("Crash!!!", StringComparison.Ordinal);
        if (crash >= 0)
        {
            // The frame is searched for from the marker onward. Because the pattern is anchored
            // with ^ under Multiline, the frame must start a line.
            var frame = Frame.Match(logTail, crash);
            return new CrashFinding(CrashKind.NativeCrash,
                frame.Success ? frame.Groups[1].Value : "");
        }
        return CrashFinding.None;
    }
}

/// <summary>How the previous session ended.</summary>
public enum CrashKind
{
    None,
    OutOfMemory,
    NativeCrash,
}

/// <summary>A classified previous session.</summary>
public sealed record CrashFinding(CrashKind Kind, string Detail)
{
    public static readonly CrashFinding None = new(CrashKind.None, "");
}
