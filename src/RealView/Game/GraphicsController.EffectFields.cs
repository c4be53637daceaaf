/*
 * Lists the effect fields that feature checks and level loads take from the game and then push
 * again.
 */
using RealView.Core;

namespace RealView.Game;

internal sealed partial class GraphicsController
{
    private static readonly string[] EffectFields =
    {
        nameof(GraphicsProfile.Volumetrics), nameof(GraphicsProfile.Ssr), nameof(GraphicsProfile.Hbao),
        nameof(GraphicsProfile.Bloom), nameof(GraphicsProfile.Smaa),
    };
}
