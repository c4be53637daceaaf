using System;

namespace RealView.Game;

/// <summary>
/// Follows the game's level loads: counts them and raises events when a new load starts or when
/// its finish is not reported in time.
/// </summary>
internal sealed class LevelWatch
{
    /// <summary>
    /// Seconds a finished load may wait for NoteLoaded before LoadedFallback fires.
    /// </summary>
    private const float LoadedFallbackSeconds = 20f;

    /// <summary>Friendly name of the current level.</summary>
    public string Status { get; private set; } = "no level yet";

    /// <summary>
    /// Native pointer of the last session seen; a different pointer means a new load.
    /// </summary>
    private nint _session;
    private bool _waitingForLoaded;

    /// <summary>The waiting load has been reported as loaded.</summary>
    public void NoteLoaded()
    {
        _waitingForLoaded = false;
        _doneSince = float.NaN;
    }
    /// <summary>
    /// NaN until the waiting load is first seen as DONE.
    /// </summary>
    private float _doneSince = float.NaN;

    /// <summary>Times the game finished putting a level on screen.</summary>
    public int Loads { get; private set; }

    /// <summary>A new level load has started.</summary>
    public event Action? Loading;

    /// <summary>A load finished without the loaded signal arriving within the fallback delay.</summary>
    public event Action? LoadedFallback;

    // The session in _session has been counted in Loads.
    private bool _counted;

    /// <summary>
    /// Follows the game's scene streaming session: a session not seen before is a new load, a
    /// finished one counts once, and a finished load whose loaded signal does not come in time
    /// raises <see cref="LoadedFallback"/> once.
    /// </summary>
    public void Poll()
    {
        var session = Il2CppSLZ.Marrow.SceneStreaming.SceneStreamer.Session;
        // With no session the state is left as it was.
        if (session == null) return;
        float now = Clock.Now;

        if (session.Pointer != _session)
        {
            _session = session.Pointer;
            _counted = false;
            _waitingForLoaded = true;
            _doneSince = float.NaN;
            string title = session.Level != null ? session.Level.Title : "";
            Status = string.IsNullOrEmpty(title) ? "unnamed level" : title;
            // Raised after the state reset, so handlers see the new Status.
            Loading?.Invoke();
        }

        if (session.Status != Il2CppSLZ.Marrow.SceneStreaming.StreamStatus.DONE) return;

        if (!_counted)
        {
            _counted = true;
            // Counted on the first DONE poll of a session only, however long it stays DONE.
            Loads++;
        }

        if (!_waitingForLoaded) return;
        if (float.IsNaN(_doneSince))
        {
            // Example: first DONE poll at 100.0 s, no NoteLoaded: the fallback fires on the first
            // poll at or after 120.0 s, and only once.
            _doneSince = now;
        }
        else if (now - _doneSince >= LoadedFallbackSeconds)
        {
            _waitingForLoaded = false;
            _doneSince = float.NaN;
            LoadedFallback?.Invoke();
        }
    }
}
