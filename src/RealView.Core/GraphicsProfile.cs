using System;
using System.Collections.Generic;
using System.Globalization;

namespace RealView.Core;

/// <summary>
/// Immutable description of one complete graphics configuration.
/// Equality is value equality, so profiles can be compared directly.
/// </summary>
public sealed record GraphicsProfile
{
    /// <summary>Minimum accepted <c>RenderScalePercent</c>.</summary>
    public const int MinRenderScale = 50;

    /// <summary>Maximum accepted <c>RenderScalePercent</c>.</summary>
    public const int MaxRenderScale = 200;

    /// <summary>Minimum accepted <c>LodBiasPercent</c>.</summary>
    public const int MinLodBias = 50;

    /// <summary>Maximum accepted <c>LodBiasPercent</c>.</summary>
    public const int MaxLodBias = 400;

    /// <summary>Internal render-scale factor in percent (default 100).</summary>
    public int RenderScalePercent { get; init; } = 100;

    /// <summary>MSAA sample count; 1, 2, 4 or 8 after sanitisation.</summary>
    public int Msaa { get; init; } = 4;

    /// <summary>SMAA level.</summary>
    public Level Smaa { get; init; }

    /// <summary>Shadow level.</summary>
    public Level Shadows { get; init; } = Level.Medium;

    /// <summary>Shadow cascade count, clamped to 1..4.</summary>
    public int ShadowCascades { get; init; } = 2;

    /// <summary>HBAO ambient occlusion level.</summary>
    public Level Hbao { get; init; }

    /// <summary>Screen-space reflection level.</summary>
    public Level Ssr { get; init; } = Level.Off;

    /// <summary>Volumetric lighting level.</summary>
    public Level Volumetrics { get; init; }

    /// <summary>Bloom level.</summary>
    public Level Bloom { get; init; } = Level.Medium;

    /// <summary>LOD bias in percent, clamped to 50..400.</summary>
    public int LodBiasPercent { get; init; } = 150;

    /// <summary>Foveated rendering level.</summary>
    public Foveation Foveation { get; init; } = Foveation.Wide;

    /// <summary>Texture sharpness in [0, 1].</summary>
    public float TextureSharpness { get; init; }

    /// <summary>16x anisotropic filtering.</summary>
    public bool Anisotropic16x { get; init; } = true;

    /// <summary>
    /// Internal cost estimate. Not measured FPS.
    /// </summary>
    public float EstimatedCost()
    {
        // Render scale enters squared, since pixel count grows on both axes: 100% costs 10 and
        // 200% costs 4 × 10 = 40.
        var scale = RenderScalePercent / 100f;
        // MSAA cost is log2 of the sample count: 4 samples give 2 × 1.5 = 3. Max(1, ...) keeps a
        // zero or negative count at 0 instead of taking the log of it. Levels are offset by +1, so
        // a level of -1 adds nothing. Foveation is inverted, so a value of 3 adds nothing and 0
        // adds 2.4.
        return scale * scale * 10f +
               (float)Math.Log(Math.Max(1, Msaa), 2) * 1.5f +
               ((int)Smaa + 1) * 0.3f +
               (((int)Shadows + 1) * 1.2f + ShadowCascades * 0.8f) +
               ((int)Hbao + 1) * 1.0f +
               ((int)Ssr + 1) * 1.2f +
               ((int)Volumetrics + 1) * 1.5f +
               ((int)Bloom + 1) * 0.3f +
               LodBiasPercent / 100f +
               (3 - (int)Foveation) * 0.8f;
    }

    /// <summary>
    /// Clamps every field into its valid domain: render scale 50–200, MSAA to {1,2,4,8},
    /// cascades 1–4, lodBias 50–400, sharpness [0,1], levels and foveation to their ranges.
    /// </summary>
    public GraphicsProfile Sanitized() => this with
    {
        RenderScalePercent = Clamp(RenderScalePercent, MinRenderScale, MaxRenderScale),
        Msaa = Msaa >= 8 ? 8 : Msaa >= 4 ? 4 : Msaa >= 2 ? 2 : 1,
        ShadowCascades = Clamp(ShadowCascades, 1, 4),
        LodBiasPercent = Clamp(LodBiasPercent, MinLodBias, MaxLodBias),
        TextureSharpness = Math.Clamp(float.IsNaN(TextureSharpness) ? 0f : TextureSharpness, 0f, 1f),
        Smaa = ClampLevel(Smaa),
        Shadows = ClampLevel(Shadows),
        Hbao = ClampLevel(Hbao),
        Ssr = ClampLevel(Ssr),
        Volumetrics = ClampLevel(Volumetrics),
        Bloom = ClampLevel(Bloom),
        Foveation = (Foveation)Clamp((int)Foveation, 0, 3),
    };

    /// <summary>Names of the fields that differ between two profiles.</summary>
    public List<string> Diff(GraphicsProfile other)
    {
        // A null argument yields an empty list, the same as an identical profile.
        var differences = new List<string>();
        if (other is null) return differences;
        if (RenderScalePercent != other.RenderScalePercent) differences.Add(nameof(RenderScalePercent));
        if (Msaa != other.Msaa) differences.Add(nameof(Msaa));
        if (Smaa != other.Smaa) differences.Add(nameof(Smaa));
        if (Shadows != other.Shadows) differences.Add(nameof(Shadows));
        if (ShadowCascades != other.ShadowCascades) differences.Add(nameof(ShadowCascades));
        if (Hbao != other.Hbao) differences.Add(nameof(Hbao));
        if (Ssr != other.Ssr) differences.Add(nameof(Ssr));
        if (Volumetrics != other.Volumetrics) differences.Add(nameof(Volumetrics));
        if (Bloom != other.Bloom) differences.Add(nameof(Bloom));
        if (LodBiasPercent != other.LodBiasPercent) differences.Add(nameof(LodBiasPercent));
        if (Foveation != other.Foveation) differences.Add(nameof(Foveation));
        // Sharpness is compared with a tolerance because Serialize rounds it to three decimals
        // with "0.###". Without it, a round-tripped profile would report a spurious difference.
        if (Math.Abs(TextureSharpness - other.TextureSharpness) > 0.001f) differences.Add(nameof(TextureSharpness));
        if (Anisotropic16x != other.Anisotropic16x) differences.Add(nameof(Anisotropic16x));
        return differences;
    }

    /// <summary>
    /// Versioned serialization. Invariant culture regardless of runtime locale.
    /// </summary>
    public string Serialize()
    {
        var invariant = CultureInfo.InvariantCulture;
        // Field order is the wire format, and TryParse reads by position. Reordering, adding or
        // removing a field breaks parsing of existing "v1" strings. Enums are written as their
        // integer values.
        return string.Join(";",
            "v1",
            RenderScalePercent.ToString(invariant),
            Msaa.ToString(invariant),
            ((int)Smaa).ToString(invariant),
            ((int)Shadows).ToString(invariant),
            ShadowCascades.ToString(invariant),
            ((int)Hbao).ToString(invariant),
            ((int)Ssr).ToString(invariant),
            ((int)Volumetrics).ToString(invariant),
            ((int)Bloom).ToString(invariant),
            LodBiasPercent.ToString(invariant),
            ((int)Foveation).ToString(invariant),
            TextureSharpness.ToString("0.###", invariant),
            Anisotropic16x ? "1" : "0");
    }

    /// <summary>
    /// Parses a <see cref="Serialize"/> string, returning the profile already
    /// <see cref="Sanitized"/>. Returns false for foreign versions, wrong field counts
    /// or malformed numbers.
    /// </summary>
    /// <param name="text">The candidate string.</param>
    /// <param name="profile">The parsed profile on success.</param>
    public static bool TryParse(string text, out GraphicsProfile profile)
    {
        profile = null;
        // On every false return, profile is left null.
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split(';');
        // There must be exactly 14 parts, the tag plus 13 fields. A trailing ';' or an extra field
        // fails here.
        if (parts.Length != 14 || parts[0] != "v1") return false;
        var invariant = CultureInfo.InvariantCulture;
        try
        {
            // Casting an out-of-range integer to Level or Foveation does not throw. Sanitized is
            // what clamps it back. MSAA 6 becomes 4, and sharpness 5 becomes 1. Any flag text
            // other than "1" reads as false.
            profile = new GraphicsProfile
            {
                RenderScalePercent = int.Parse(parts[1], invariant),
                Msaa = int.Parse(parts[2], invariant),
                Smaa = (Level)int.Parse(parts[3], invariant),
                Shadows = (Level)int.Parse(parts[4], invariant),
                ShadowCascades = int.Parse(parts[5], invariant),
                Hbao = (Level)int.Parse(parts[6], invariant),
                Ssr = (Level)int.Parse(parts[7], invariant),
                Volumetrics = (Level)int.Parse(parts[8], invariant),
                Bloom = (Level)int.Parse(parts[9], invariant),
                LodBiasPercent = int.Parse(parts[10], invariant),
                Foveation = (Foveation)int.Parse(parts[11], invariant),
                TextureSharpness = float.Parse(parts[12], invariant),
                Anisotropic16x = parts[13] == "1",
            }.Sanitized();
            return true;
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            return false;
        }
    }

    private static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;

    /// <summary>
    /// Levels are kept in -1..3, so -1 remains a valid stored value.
    /// </summary>
    private static Level ClampLevel(Level l) => (Level)Clamp((int)l, -1, 3);
}
