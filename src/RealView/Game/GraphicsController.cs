using System.Collections.Generic;
using RealView.Core;
using UnityEngine;
using Il2CppSLZ.Bonelab.SaveData;
using Il2Graphics = Il2CppSLZ.Bonelab.SaveData.GraphicsSettings;

namespace RealView.Game;

/// <summary>
/// Applies a <see cref="GraphicsProfile"/> to the renderer on top of what the player had.
/// The game's settings are only nudged per option and every one of them can be handed back,
/// either when the player switches this off or when a field is released back to the game.
/// </summary>
internal sealed partial class GraphicsController
{
    private const int MaxRetries = 5;
    private const float RetrySeconds = 2f;
    private const float TuneCheckSeconds = 2f;

    /// <summary>Fields the game refused on the last pass; retried until <see cref="MaxRetries"/> runs out.</summary>
    private readonly HashSet<string> _failed = new();
    private float _retryAt = -1f;
    private int _retriesLeft = MaxRetries;
    private (float, int, int, float, float) _fingerprint;
    private AnisotropicFiltering _originalAniso;
    private bool _anisoCaptured;

    /// <summary>
    /// Prefers the manager's live settings and falls back to the saved data; null when neither has
    /// one.
    /// </summary>
    public static Il2Graphics? GameSettings
        => GraphicsManager.graphicsSettings ?? DataManager.Settings?.GraphicsSettings?.TryCast<Il2Graphics>();

    /// <summary>Reads the player's graphics once; true as soon as they are known.</summary>
    public bool TryCapture()
    {
        // Only the first successful capture sets Original here; later calls leave it alone.
        if (Captured) return true;
        var game = ReadGame();
        if (game == null) return false;
        Original = game;
        // Anisotropic filtering lives in Unity's QualitySettings, not the profile, so it is kept
        // apart; the flag tells a real capture from the enum default.
        _originalAniso = QualitySettings.anisotropicFiltering;
        _anisoCaptured = true;
        Log.Msg("Captured game graphics: " + Original.Serialize());
        return true;
    }

    /// <summary>The game's settings as they are right now become the original to hand back.</summary>
    public GraphicsProfile? RefreshOriginal()
    {
        var game = ReadGame();
        // When the game can't be read, the previous Original stays, and it may still be null.
        if (game != null) Original = game;
        return Original;
    }
}
