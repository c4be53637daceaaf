using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RealView.Core;

/// <summary>
/// Processes that other software relies on staying alive. Recommending one of
/// these to close would cause more harm than the crash being explained, so the
/// top-memory list never names them.
/// </summary>
public static class AppMemory
{
    /// <summary>
    /// Shell and common tray residents, plus the VR runtime and streaming plumbing.
    /// </summary>
    static readonly HashSet<string> Essential = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "Memory Compression",
        "svchost", "csrss", "lsass", "services", "smss", "wininit", "winlogon",
        "dwm", "explorer", "fontdrvhost", "sihost", "ctfmon", "audiodg", "spoolsv",
        "SearchIndexer", "MsMpEng", "NisSrv", "SecurityHealthService", "MpDefenderCoreService",
        "vmmem", "vmmemCmZygote", "vmcompute",
        "nvcontainer", "NVDisplay.Container", "nvsphelper64", "RadeonSoftware", "amdow", "atieclxx",

        // VR runtime and streaming plumbing. These hold gigabytes and are legitimately
        // running, so naming any of them would be the wrong advice.
        "steam", "steamwebhelper", "steamservice", "GameOverlayUI",
        "vrserver", "vrcompositor", "vrmonitor", "vrdashboard", "vrwebhelper", "vrstartup",
        "vrlink", "steamtours", "OVRServer_x64", "OVRServiceLauncher", "OVRRedir",
        "OculusClient", "OculusDash", "VirtualDesktop.Streamer", "VirtualDesktop.Service",
        "ALVR Dashboard", "vrclient", "PicoConnect", "Streaming Assistant", "Pico Connect",
        "WMRPortal", "MixedRealityPortal"
    };

    /// <summary>
    /// A null name is looked up as an empty string, which is not listed, so null and empty both
    /// return false.
    /// </summary>
    public static bool IsEssential(string name) => Essential.Contains(name ?? "");

    /// <summary>
    /// The biggest working sets as a short human string, eg "chrome 4.1 GB, discord 1.2 GB".
    /// Combines same-name processes (browsers run many). Below 400 MB is not worth naming.
    /// </summary>
    public static string Top(IEnumerable<(string Name, long Bytes)> processes, int count = 3, long minBytes = 400L * 1024 * 1024)
    {
        // Case-insensitive keys merge "Chrome" and "chrome" into one total, kept under the casing
        // seen first.
        var totals = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, bytes) in processes)
        {
            if (string.IsNullOrEmpty(name) || bytes <= 0 || IsEssential(name)) continue;
            totals[name] = totals.TryGetValue(name, out long have) ? have + bytes : bytes;
        }

        var ranked = new List<KeyValuePair<string, long>>(totals);
        // Largest first. Sort is unstable, so equal totals may come out in either order.
        ranked.Sort((a, b) => b.Value.CompareTo(a.Value));

        var sb = new StringBuilder();
        int shown = 0;
        foreach (var kv in ranked)
        {
            if (shown >= count) break;
            // Break rather than skip, since every later entry is no larger.
            if (kv.Value < minBytes) break;
            if (shown++ > 0) sb.Append(", ");
            // Invariant culture keeps "4.1" from becoming "4,1", which would clash with the ", "
            // separator. E.g. 4,402,341,888 bytes / 1024³ ≈ 4.1 GB.
            sb.Append(kv.Key).Append(' ').Append((kv.Value / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture)).Append(" GB");
        }
        // Empty when nothing reaches minBytes or count is zero or less.
        return sb.ToString();
    }
}
