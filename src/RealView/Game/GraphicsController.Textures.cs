using System;
using System.Collections.Generic;
using RealView.Core;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow.SaveData;

namespace RealView.Game;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

internal sealed partial class GraphicsController
{
    // Textures changed per frame, so that a pass is spread over several frames.
    private const int TexturesPerFrame = 150;

    // Upper bound on the textures whose original bias is remembered.
    private const int MaxTrackedTextures = 50_000;


    /// <summary>The running pass: its textures, how far it got, the bias it sets and whether it puts the originals back instead.</summary>
    private Il2CppReferenceArray<UnityEngine.Object>? _sweep;
    private int _sweepIndex;
    private float _sweepBias;
    private bool _sweepRestore;

    /// <summary>The bias each texture had, so handing the benefit back is exact.</summary>
    private readonly Dictionary<int, float> _originalBias = new();
    private readonly HashSet<int> _sweepSeen = new();

    private void StartTextureSweep(float sharpness)
    {
        // Restoring only has work to do where biases were taken before.
        bool restore = sharpness <= 0;
        // A restore with nothing recorded also drops any pass still running, so an unfinished
        // sharpen does not carry on.
        if (restore && _originalBias.Count == 0) { _sweep = null; return; }
        Log.Soft("Texture sharpness", () =>
        {
            _sweep = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Texture2D>());
            _sweepIndex = 0;
            _sweepRestore = restore;
            // at most one mip step finer, at full sharpness
            _sweepBias = -Math.Min(1f, sharpness);
            _sweepSeen.Clear();
        });
    }

    private void StepTextureSweep()
    {
        if (_sweep == null) return;
        try
        {
        // With 1000 textures at 150 a frame the pass takes 7 frames, and the last one handles 100.
        int end = Math.Min(_sweep.Length, _sweepIndex + TexturesPerFrame);
        for (; _sweepIndex < end; _sweepIndex++)
        {
            var o = _sweep[_sweepIndex];
            if (o == null) continue;                    // destroyed since the pass began
            var id = o.GetInstanceID();
            var texture = o.Cast<Texture2D>();
            if (_sweepRestore)
            {
                // only ever put a bias back where one was taken
                if (_originalBias.TryGetValue(id, out var original) && texture.mipMapBias != original)
                    texture.mipMapBias = original;
            }
            else
            {
                // Added before the checks below, so every live texture counts as seen, whether or
                // not it gets changed.
                _sweepSeen.Add(id);
                // textures without a mip chain are left alone: a bias means nothing to them
                if (texture.mipmapCount <= 1) continue;
                var current = texture.mipMapBias;
                // Already at the target within 0.001: nothing to change and nothing to record.
                if (Math.Abs(current - _sweepBias) < 0.001f) continue;
                // The first bias seen is kept across passes, so a later pass at another sharpness
                // never overwrites it and a restore returns to the value from before the first
                // pass.
                if (!_originalBias.ContainsKey(id))
                {
                    // At the cap a new texture is left as it is rather than changed with no way
                    // back.
                    if (_originalBias.Count >= MaxTrackedTextures) continue;
                    _originalBias[id] = current;
                }
                texture.mipMapBias = _sweepBias;
            }
        }
        // Not at the end yet: the next call picks up at _sweepIndex.
        if (_sweepIndex < _sweep.Length) return;
        _sweep = null;
        if (_sweepRestore)
        {
            // Every recorded bias has been handed back, so the record starts empty.
            _originalBias.Clear();
        }
        else
        {
            // Textures destroyed since the last pass are gone with their instance ids: their
            // entries are dropped, so the dictionary does not grow towards the cap.
            List<int>? stale = null;
            foreach (var key in _originalBias.Keys)
                if (!_sweepSeen.Contains(key)) (stale ??= new()).Add(key);
            if (stale != null) foreach (var key in stale) _originalBias.Remove(key);
        }
        _sweepSeen.Clear();
        }
        catch (Exception e)
        {
            _sweep = null;              // never retry a pass that throws
            Log.WarnOnce("sweep", "Texture sharpness pass stopped: " + e.Message);
        }
    }

    /// <summary>
    /// Applies one setting on its own. A failure is logged once per setting, and a failed field
    /// is remembered so that <see cref="Update"/> retries it until <see cref="MaxRetries"/> runs out.
    /// </summary>
    private void Set(string what, string? field, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            if (field != null) _failed.Add(field);                      // retried for as long as the game refuses
            // Keyed per setting, so a setting that keeps failing logs once. With no field nothing
            // is retried, and the message leaves out the retry note.
            Log.WarnOnce("gfx-" + what, $"Could not set {what} yet ({e.GetType().Name}: {e.Message}){(field != null ? "; trying again shortly" : "")}.");
        }
    }

    private static SettingLevel ToGame(Level level) => level;

    /// <summary>
    /// Any unknown value is treated as Off.
    /// </summary>
    private static FoveatedPresets ToGame(Foveation f) => f switch
    {
        Foveation.Wide => FoveatedPresets.Wide,
        Foveation.Medium => FoveatedPresets.Medium,
        Foveation.Narrow => FoveatedPresets.Narrow,
        _ => FoveatedPresets.Off,
    };

    private static Foveation FromGame(FoveatedPresets p) => p switch
    {
        FoveatedPresets.Off => Foveation.Off,
        FoveatedPresets.Wide => Foveation.Wide,
        FoveatedPresets.Narrow => Foveation.Narrow,
        _ => Foveation.Medium,   // anything else is taken as the middle preset
    };
}
