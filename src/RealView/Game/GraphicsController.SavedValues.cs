/*
 * Takes a snapshot of the game's saved graphics settings object so that an apply can change it and
 * then hand it back unchanged. Read copies each graphics value and keeps a reference to that same
 * object. Stage writes a profile's values into the object before the renderer is driven, and
 * Restore writes the snapshot back afterwards. The controller calls them in that order around each
 * apply, with Restore in a finally block, so the stored settings end up as they were read even
 * when applying throws.
 */
using RealView.Core;
using UnityEngine;
using Il2CppSLZ.Bonelab.SaveData;
using Il2CppSLZ.Marrow.SaveData;
using Il2Graphics = Il2CppSLZ.Bonelab.SaveData.GraphicsSettings;
using GameQuality = Il2CppSLZ.Marrow.SaveData.GraphicsQuality;

namespace RealView.Game;
internal sealed partial class GraphicsController
{
        private sealed class SavedValues
        {
            /// <summary>
            /// Yields null when no game settings object is found, and callers then skip both Stage
            /// and Restore through their null-conditional calls.
            /// </summary>
            public static SavedValues? Read()
            {
                SavedValues? values = null;
                Log.Soft("Read saved settings", () =>
                {
                    var settings = GameSettings;
                    if (settings == null) return;
                    // The live object is kept as _target, so Restore writes to the very object
                    // read here and not to whatever GameSettings returns later.
                    values = new SavedValues
                    {
                        _target = settings,
                        _quality = settings.GraphicsQuality,
                        _adaptive = settings.AdaptiveResolution,
                        _textureRes = settings.TextureResolution,
                        _foveationMode = settings.FoveatedRenderingModeSetting,
                        _fovOuter = settings.FoveatedOuterRadius,
                        _fovInner = settings.FoveatedInnerRatio,
                        _fovAniso = settings.FoveatedSamplingAnisotropy,
                        _foveatedMenu = settings.EnableFoveatedRenderingMenu,
                        _renderScale = settings.RenderScale,
                        _msaa = settings.MSAA,
                        _cascades = settings.ShadowCascade,
                        _lod = settings.LODBias,
                        _smaa = settings.SMAA,
                        _shadows = settings.Shadows,
                        _hbao = settings.HBAO,
                        _ssr = settings.SSR,
                        _volumetrics = settings.Volumetrics,
                        _bloom = settings.Bloom,
                        _foveation = settings.FoveatedPresetSetting,
                    };
                });
                return values;
            }

            private Il2Graphics? _target;
            /// <summary>
            /// Quality, adaptive resolution, texture resolution, foveation mode, radii and the menu
            /// flag are not in a profile; they are captured only so that Restore can put them back.
            /// </summary>
            private GameQuality _quality;
            private bool _adaptive;
            private bool _foveatedMenu;
            private int _textureRes;
            private int _renderScale, _msaa, _cascades, _lod;
            private int _fovOuter, _fovInner, _fovAniso;
            private SettingLevel _smaa, _shadows, _hbao, _ssr, _volumetrics, _bloom;
            private FoveatedRenderingMode _foveationMode;
            private FoveatedPresets _foveation;

            /// <summary>
            /// Texture sharpness and anisotropic filtering have no counterpart in the settings
            /// object, so they are not written.
            /// </summary>
            public void Stage(GraphicsProfile p)
            {
                // Wrapped as a whole rather than value by value.
                Log.Soft("Stage settings", () =>
                {
                    var s = _target;
                    if (s == null || p == null) return;
                    s.RenderScale = p.RenderScalePercent;
                    s.MSAA = p.Msaa;
                    s.ShadowCascade = p.ShadowCascades;
                    s.LODBias = p.LodBiasPercent;
                    // Level converts to the game's SettingLevel as it is, while Foveation is
                    // mapped preset by preset, and an unknown value becomes Off.
                    s.SMAA = ToGame(p.Smaa);
                    s.Shadows = ToGame(p.Shadows);
                    s.HBAO = ToGame(p.Hbao);
                    s.SSR = ToGame(p.Ssr);
                    s.Volumetrics = ToGame(p.Volumetrics);
                    s.Bloom = ToGame(p.Bloom);
                    s.FoveatedPresetSetting = ToGame(p.Foveation);
                });
            }

            /// <summary>Put every graphics setting back the way it was read.</summary>
            public void Restore()
            {
                Log.Soft("Protect saved settings", () =>
                {
                    var s = _target;
                    if (s == null) return;
                    // Each value is written only where it differs from the snapshot, so a Restore
                    // after an apply that moved nothing sets no field at all.
                    if (s.RenderScale != _renderScale) s.RenderScale = _renderScale;
                    if (s.MSAA != _msaa) s.MSAA = _msaa;
                    if (s.ShadowCascade != _cascades) s.ShadowCascade = _cascades;
                    if (s.LODBias != _lod) s.LODBias = _lod;
                    if (s.SMAA != _smaa) s.SMAA = _smaa;
                    if (s.Shadows != _shadows) s.Shadows = _shadows;
                    if (s.HBAO != _hbao) s.HBAO = _hbao;
                    if (s.SSR != _ssr) s.SSR = _ssr;
                    if (s.Volumetrics != _volumetrics) s.Volumetrics = _volumetrics;
                    if (s.Bloom != _bloom) s.Bloom = _bloom;
                    if (s.FoveatedPresetSetting != _foveation) s.FoveatedPresetSetting = _foveation;
                    // Stage never writes this field or those below it, so they differ here only if
                    // something else changed them while the snapshot was held.
                    if (s.GraphicsQuality != _quality) s.GraphicsQuality = _quality;
                    if (s.AdaptiveResolution != _adaptive) s.AdaptiveResolution = _adaptive;
                    if (s.TextureResolution != _textureRes) s.TextureResolution = _textureRes;
                    if (s.FoveatedRenderingModeSetting != _foveationMode) s.FoveatedRenderingModeSetting = _foveationMode;
                    if (s.FoveatedOuterRadius != _fovOuter) s.FoveatedOuterRadius = _fovOuter;
                    if (s.FoveatedInnerRatio != _fovInner) s.FoveatedInnerRatio = _fovInner;
                    if (s.FoveatedSamplingAnisotropy != _fovAniso) s.FoveatedSamplingAnisotropy = _fovAniso;
                    if (s.EnableFoveatedRenderingMenu != _foveatedMenu) s.EnableFoveatedRenderingMenu = _foveatedMenu;
                });
            }
        }
}
