using System.Text;

namespace RealView.Core;

/// <summary>What RealView tells the user about how the previous session ended.</summary>
public sealed record LastSessionReport(string Headline, string Advice, string Details, bool Popup = true);

/// <summary>
/// Turns the previous session's shutdown record plus what this launch's crash
/// scan found into one short verdict.
/// </summary>
public static class LastSession
{
    /// <summary>
    /// Returns null when there is nothing worth telling: a clean exit, or a
    /// first run with no marker.
    /// </summary>
    public static LastSessionReport? Explain(SessionMarker? previous, CrashFinding? finding)
    {
        // A missing finding counts as no crash found.
        finding ??= CrashFinding.None;

        // A marker that never left "running" means the process died before
        // managed shutdown code could run.
        bool ranAway = previous is not null && previous.Running;

        // Memory details need the marker to record a level above Ok and a text for it.
        bool memoryKnown = previous is not null && previous.Memory != MemoryLevel.Ok && previous.MemoryText.Length > 0;

        string blame = previous?.TopApps ?? "";
        string faulting = finding.Detail.Length > 0 ? finding.Detail : "the game engine";

        string headline;
        bool popup = true;
        // An out-of-memory finding wins over a native crash, and either one wins over a marker
        // left running.
        if (finding.Kind == CrashKind.OutOfMemory)
        {
            headline = "Last session crashed: Windows ran out of memory.";
        }
        else if (finding.Kind == CrashKind.NativeCrash)
        {
            // A "clean" marker means the crash happened while the game was closing,
            // after a normal quit, so it gets no popup.
            if (previous is not null && previous.State == "clean")
            {
                headline = "Last session crashed while closing (inside " + faulting + "), after a normal quit.";
                popup = false;
            }
            else
            {
                headline = "Last session crashed inside " + faulting + ".";
            }
        }
        else if (ranAway)
        {
            headline = "Last session did not close normally (it froze, crashed, or was ended from outside).";
        }
        else
        {
            // No crash was found, and the marker shows a clean exit or there is no marker.
            return null;
        }

        string advice;
        if (finding.Kind == CrashKind.OutOfMemory || memoryKnown)
        {
            advice = blame.Length > 0
                ? "Close " + blame + " before playing."
                : "Close other big apps before playing.";
        }
        else
        {
            advice = "";
        }

        var details = new StringBuilder();
        if (finding.Kind == CrashKind.OutOfMemory && finding.Detail.Length > 0)
            details.Append("Unity: ").Append(finding.Detail).Append(". ");
        if (memoryKnown)
            details.Append("Memory just before (").Append(previous!.Memory).Append("): ")
                .Append(previous.MemoryText).Append(". ");
        if (blame.Length > 0)
            details.Append("Biggest other apps: ").Append(blame).Append(". ");
        if (previous is not null && previous.Seen.Length > 0)
            details.Append("Last seen running at ").Append(previous.Seen).Append('.');

        // Trim drops the trailing space after the last ". ".
        return new LastSessionReport(headline, advice, details.ToString().Trim(), popup);
    }
}
