/*
 * Checks that a GraphicsProfile written by Serialize parses back equal, that TryParse accepts
 * out-of-range numbers by clamping them, and that it rejects text with a wrong version tag, a
 * wrong field count or a field that is not a number.
 */
using RealView.Core;
using Xunit;
using Level = Il2CppSLZ.Marrow.SaveData.SettingLevel;

namespace RealView.Tests;

public class GraphicsProfileTests
{
    [Fact]
    public void SerializeRoundTrips_TryParseSanitizes_AndRejectsForeignOrBrokenText()
    {
        var profile = new GraphicsProfile
        {
            RenderScalePercent = 130, Msaa = 2, Smaa = Level.High, Shadows = Level.Ultra, ShadowCascades = 3,
            Hbao = Level.Off, Ssr = Level.Medium, Volumetrics = Level.Low, Bloom = Level.Off,
            LodBiasPercent = 225, Foveation = Foveation.Narrow, TextureSharpness = 0.35f, Anisotropic16x = false,
        };
        Assert.True(GraphicsProfile.TryParse(profile.Serialize(), out var back));
        Assert.Equal(profile, back);

        // Every field here is out of range, yet the parse succeeds, and the asserted fields come
        // back as 200, 2, 4, 50, Narrow and 1.
        Assert.True(GraphicsProfile.TryParse("v1;500;3;1;1;9;1;1;1;1;10;7;2;1", out var clamped));
        Assert.Equal((200, 2, 4, 50, Foveation.Narrow, 1f), (clamped.RenderScalePercent, clamped.Msaa,
            clamped.ShadowCascades, clamped.LodBiasPercent, clamped.Foveation, clamped.TextureSharpness));

        var fields = profile.Serialize();
        // Each bad string is passed as the assert message so a failure names the case: empty,
        // version v2, one field too many, and a render scale that is not a number.
        foreach (var bad in new[] { "", fields.Replace("v1;", "v2;"), fields + ";1", fields.Replace(";130;", ";1x0;") })
            Assert.False(GraphicsProfile.TryParse(bad, out _), bad);
    }
}
