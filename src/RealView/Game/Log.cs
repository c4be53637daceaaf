using System;
using System.Collections.Generic;
using MelonLoader;

namespace RealView.Game;

/// <summary>
/// Logging that keeps trying: failures are reported once, turn off the one feature that caused
/// them, and leave the rest of the mod running.
/// </summary>
internal static class Log
{
    private static readonly HashSet<string> Once = new();
    private static readonly HashSet<string> Disabled = new();

    /// <summary>
    /// Messages before Init are dropped.
    /// </summary>
    private static MelonLogger.Instance? _logger;

    public static void Init(MelonLogger.Instance logger) => _logger = logger;

    public static void Msg(string text) => _logger?.Msg(text);
    public static void Warn(string text) => _logger?.Warning(text);
    public static void Error(string text) => _logger?.Error(text);

    public static void WarnOnce(string key, string text)
    {
        bool first;
        lock (Once) first = Once.Add(key);
        // Warned outside the lock; only the first call with a key logs.
        if (first) Warn(text);
    }

    public static bool IsDisabled(string feature)
    {
        lock (Disabled) return Disabled.Contains(feature);
    }

    /// <summary>
    /// Run one feature. An exception turns the feature off for this session and is logged
    /// with its stack trace.
    /// </summary>
    public static bool Try(string feature, Action action)
    {
        // A turned-off feature stays off for the rest of the session.
        if (IsDisabled(feature)) return false;
        try
        {
            action();
            return true;
        }
        catch (Exception ex)
        {
            lock (Disabled) Disabled.Add(feature);
            Error($"[{feature}] turned off after an error: {ex.GetType().Name}: {ex.Message}");
            // The full stack trace goes out as a separate plain message after the error line.
            Msg(ex.ToString());
            return false;
        }
    }

    /// <summary>Run best-effort work (patch application, reflection probes) without turning anything off.</summary>
    public static void Soft(string feature, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // Keyed by feature and exception type, so each different exception type warns once per
            // feature.
            WarnOnce(feature + ex.GetType().Name, $"[{feature}] {ex.GetType().Name}: {ex.Message}");
        }
    }
}
