using System;
using System.Collections.Generic;
using Il2CppHorizonBasedAmbientOcclusion.Universal;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Bonelab.SaveData;
using UnityEngine.Rendering;

namespace RealView.Game
{
    /// <summary>
    /// Tunes ambient occlusion (contact shadows) by writing the intensity of the HBAO components
    /// on the game's volume profiles, keeping each component's original value so it can be restored.
    /// </summary>
    internal static class AoTuner
    {
        /// <summary>
        /// Snapshot of one component's intensity before it was first changed. It keeps the
        /// component itself so Restore can write the value back without searching the profiles
        /// again.
        /// </summary>
        private sealed class Original
        {
            public HBAO Component;
            public float Intensity;
        }

        // Keyed by instance ID, so each component's original value is kept only once.
        private static readonly Dictionary<int, Original> Originals = new Dictionary<int, Original>();
        private static readonly List<HBAO> Scratch = new List<HBAO>();

        /// <summary>
        /// Sets HBAO intensity on every found component to the given value (0 sets it off).
        /// Returns how many components were found.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int Apply(float intensity)
        {
            Find();
            // Runs after Find and only drops entries whose component now compares null.
            if (Originals.Count > 16) Forget();

            foreach (HBAO hbao in Scratch)
            {
                float current = hbao.GetAoIntensity();
                // Components already within 0.01 of the target are skipped and never recorded.
                // Restore leaves them alone. For example, 1.005 against a target of 1 is left as
                // is.
                if (Math.Abs(current - intensity) <= 0.01f) continue;

                int key = hbao.GetInstanceID();
                // The first recorded value wins. A later Apply with another intensity does not
                // overwrite it, so Restore returns to the level's value, not to an earlier tuned
                // one.
                if (!Originals.ContainsKey(key))
                    Originals[key] = new Original { Component = hbao, Intensity = current };

                hbao.SetAoIntensity(intensity);
            }
            // Counts every component found, including those skipped as already at the target.
            return Scratch.Count;
        }

        /// <summary>Put back what the profile had (the level's own value).</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Restore()
        {
            foreach (Original original in Originals.Values)
            {
                HBAO hbao = original.Component;
                if (hbao == null) continue;
                try { hbao.SetAoIntensity(original.Intensity); } catch { /* destroyed */ }
            }
            // Cleared even when some writes failed, so the next Apply records fresh originals.
            Originals.Clear();
        }

        private static void Forget()
        {
            List<int> gone = null;
            foreach (KeyValuePair<int, Original> pair in Originals)
            {
                if (pair.Value.Component == null)
                    (gone ?? (gone = new List<int>())).Add(pair.Key);
            }
            if (gone != null) foreach (int key in gone) Originals.Remove(key);
        }

        private static void Find()
        {
            Scratch.Clear();
            Add(GraphicsManager.MainVolumeProfile);
            Add(GraphicsManager.CustomVolumeProfile);
        }

        private static void Add(VolumeProfile profile)
        {
            if (profile == null) return;
            Il2CppSystem.Collections.Generic.List<VolumeComponent> components = profile.components;
            int count = components == null ? 0 : components.Count;
            for (int i = 0; i < count; i++)
            {
                VolumeComponent vc = components[i];
                HBAO hbao = vc != null ? vc.TryCast<HBAO>() : null;
                if (hbao == null) continue;

                bool seen = false;
                foreach (HBAO existing in Scratch)
                    if (existing.Pointer == hbao.Pointer) { seen = true; break; }
                if (!seen) Scratch.Add(hbao);
            }
        }
    }
}
