namespace RealView.Core;

/// <summary>Why a frame ran long.</summary>
public enum StutterCause { None, Loading, SettingChange, GameGc, ModGc, ModCode, LogSpam, Unknown }

/// <summary>What was known about one frame when it ended.</summary>
public struct FrameFacts
{
    /// <summary>Frame length in seconds.</summary>
    public float DeltaTime;
    /// <summary>The frame budget in seconds.</summary>
    public float Target;
    public bool Loading;
    public bool SettingChanged;
    /// <summary>The game's garbage collector ran this frame.</summary>
    public bool UnityGc;
    /// <summary>The mods' (.NET) garbage collector ran this frame.</summary>
    public bool DotNetGc;
    /// <summary>Milliseconds spent in mod code this frame.</summary>
    public float ModMs;
    /// <summary>Log lines written this frame.</summary>
    public int LogCount;
}

/// <summary>Tells a hitch from a normal frame, and names its most likely cause.</summary>
public static class StutterClassifier
{
    /// <summary>A frame this many times its budget is a hitch.</summary>
    public const float HitchFactor = 2f;
    /// <summary>Mod code is the cause when it took this share of the frame.</summary>
    public const float ModShare = 1f / 3f;
    /// <summary>Log spam is the cause at this many lines in one frame.</summary>
    public const int SpamLines = 20;

    /// <summary>None for a frame within twice its budget; otherwise the first cause that fits.</summary>
    public static StutterCause Classify(in FrameFacts facts)
    {
        if (facts.Target <= 0f || facts.DeltaTime < facts.Target * HitchFactor) return StutterCause.None;
        if (facts.Loading) return StutterCause.Loading;
        if (facts.SettingChanged) return StutterCause.SettingChange;
        if (facts.UnityGc) return StutterCause.GameGc;
        if (facts.DotNetGc) return StutterCause.ModGc;
        if (facts.ModMs >= facts.DeltaTime * 1000f * ModShare) return StutterCause.ModCode;
        if (facts.LogCount >= SpamLines) return StutterCause.LogSpam;
        return StutterCause.Unknown;
    }

    /// <summary>A few words for the menu and the HUD.</summary>
    public static string Describe(StutterCause cause) => cause switch
    {
        StutterCause.None => "none",
        StutterCause.Loading => "loading",
        StutterCause.SettingChange => "setting change",
        StutterCause.GameGc => "game GC",
        StutterCause.ModGc => "mod GC",
        StutterCause.ModCode => "mod code",
        StutterCause.LogSpam => "log spam",
        _ => "unknown",
    };
}
