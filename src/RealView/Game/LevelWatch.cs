using System;

namespace RealView.Game;

/// <summary>
/// Follows the game's level loads: counts them and raises events when a new load starts or when
/// its finish is not reported in time.
/// </summary>
internal sealed class LevelWatch
{
    private const float LoadedFallbackSeconds = 20f;

    /// <summary>Friendly name of the current level.</summary>
    public string Status { get; private set; } = "no level yet";

    private nint _session;
    private bool _waitingForLoaded;

    /// <summary>The waiting load has been reported as loaded.</summary>
    public void NoteLoaded()
    {
        _waitingForLoaded = false;
        _doneSince = float.NaN;
    }
    private float _doneSince = float.NaN;

    /// <summary>Times the game finished putting a level on screen.</summary>
    public int Loads { get; private set; }

    /// <summary>A new level load has started.</summary>
    public event Action? Loading;

    /// <summary>A load finished without the loaded signal arriving within the fallback delay.</summary>
    public event Action? LoadedFallback;
}
