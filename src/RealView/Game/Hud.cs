using System;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using RealView.Settings;
using UnityEngine;
using UnityEngine.Rendering;

namespace RealView.Game
{
    /// <summary>
    /// The tracking readout: a world-space TextMeshPro label that sits either at the
    /// top-left of the player's view or above a wrist, faces the head and is drawn on
    /// top of the scene.
    /// </summary>
    internal sealed class Hud
    {
        private GameObject _go;
        private TextMeshPro _text;
        private TMP_FontAsset _font;
        private float _nextText;

        // Smoothed world position, so noisy hand tracking doesn't make the label jitter.
        private Vector3 _smoothPos;
        private bool _hasPos;

        /// <param name="buildText">called only when the text actually needs refreshing</param>
        public void Update(Func<string> buildText)
        {
            HudMode mode = Prefs.Hud.Value;
            if (mode == HudMode.Off)
            {
                // Hidden, not destroyed, so switching the readout back on reuses the label.
                if (_go != null) _go.SetActive(false);
                return;
            }

            Transform anchor = Anchor(mode, out Transform head);
            if (anchor == null || head == null)
            {
                // No camera, head or hand this frame: the label stays hidden until they come back.
                if (_go != null) _go.SetActive(false);
                return;
            }
            // Creation failed: nothing is shown and the next frame tries again.
            if (!Ensure()) return;
            if (!_go.activeSelf) _go.SetActive(true);

            // At a scale of 1 the text is 0.32 in view and 0.16 on the wrist. The setting is held
            // between 0.4 and 3.
            float scale = Mathf.Clamp(Prefs.HudScale.Value, 0.4f, 3f);
            Vector3 target;
            if (mode == HudMode.View)
            {
                // up and to the left of the view, out of the way
                target = head.position + head.forward * 0.9f + head.up * 0.22f - head.right * 0.28f;
                _text.fontSize = 0.32f * scale;
                _text.alignment = TextAlignmentOptions.TopLeft;
            }
            else
            {
                // 7 cm above the hand along the hand's own up axis.
                target = anchor.position + anchor.up * 0.07f;
                _text.fontSize = 0.16f * scale;
                _text.alignment = TextAlignmentOptions.Center;
            }

            // A fixed time-constant ease: readable on a wrist that sways with the arm,
            // independent of the frame rate.
            _smoothPos = _hasPos
                ? Vector3.Lerp(_smoothPos, target, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 18f))
                : target;
            // The first placement snaps. After that each frame closes 1 - e^(-18 dt) of the gap,
            // about 18% at 90 fps, which is a time constant near 56 ms.
            _hasPos = true;
            Transform tr = _go.transform;
            tr.position = _smoothPos;

            // Faces away from the player's head, kept upright relative to the head.
            Vector3 toHead = _smoothPos - head.position;
            // Skipped when the label is within 1 cm of the head (1e-4 is 0.01 squared), where the
            // look direction is undefined. The last rotation stays.
            if (toHead.sqrMagnitude > 1e-4f) tr.rotation = Quaternion.LookRotation(toHead, head.up);

            if (Time.unscaledTime >= _nextText)
            {
                // buildText runs at most every 0.25 s of unscaled time, so pausing the game does
                // not freeze the text.
                _nextText = Time.unscaledTime + 0.25f;   // 4 Hz is readable and cheap
                _text.text = buildText();
            }
        }

        public void Destroy()
        {
            // Clearing _text makes the next Update build a new label.
            if (_go != null) UnityEngine.Object.Destroy(_go);
            _go = null;
            _text = null;
        }

        private static Transform Anchor(HudMode mode, out Transform head)
        {
            head = null;
            try
            {
                Camera cam = Camera.main;
                // The main camera is preferred, with the rig's head as the fallback.
                head = cam != null ? cam.transform : Player.Head;
                if (mode == HudMode.View) return head;                       // readout, top-left of view
                Hand hand = mode == HudMode.LeftWrist ? Player.LeftHand : Player.RightHand;
                return hand != null ? hand.transform : null;
            }
            catch
            {
                // Any failure reading the rig counts as no anchor, so Update hides the label.
                return null;
            }
        }

        // ---- Setup --------------------------------------------------------------

        // Creates the label on first use, or again after the game has collected it.
        private bool Ensure()
        {
            // WasCollected is true once the game side of the label is gone while the managed
            // wrapper remains. The label is then built again.
            if (_text != null && !_text.WasCollected) return true;
            // True only if the setup ran and left a text component behind.
            return Log.Try("HUD", () =>
            {
                // Looked up once and reused when the label is rebuilt.
                if (_font is null) _font = FindFont();

                _go = new GameObject("RealView HUD");
                // Survives level loads and is never written into a saved scene.
                UnityEngine.Object.DontDestroyOnLoad(_go);
                _go.hideFlags = HideFlags.DontSave;

                _text = _go.AddComponent<TextMeshPro>();
                if (_font != null) _text.font = _font;
                _text.richText = true;
                _text.enableWordWrapping = false;
                _text.rectTransform.sizeDelta = new Vector2(0.6f, 0.3f);
                _text.color = Color.white;
                _text.outlineWidth = 0.18f;             // a hard outline keeps it legible against anything

                // Drawn unconditionally on top of the scene.
                Log.Soft("HUD overlay", () =>
                {
                    Material m = _text.fontMaterial;
                    // Only when the shader has the property. Otherwise the label keeps the normal
                    // depth test and can be hidden by geometry.
                    if (m != null && m.HasProperty("unity_GUIZTestMode")) m.SetFloat("unity_GUIZTestMode", (float)CompareFunction.Always);
                });

                _hasPos = false;   // first placement snaps rather than gliding in from the last position
            }) && _text != null;
        }

        // Prefers the TMP default font asset; otherwise takes the first loaded
        // TMP_FontAsset. Nothing found -> null, and the label keeps its own font.
        private static TMP_FontAsset FindFont()
        {
            TMP_FontAsset font = null;

            Log.Soft("HUD font", () => { font = TMP_Settings.defaultFontAsset; });
            if (font != null) return font;

            Log.Soft("HUD font search", () =>
            {
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Object> all =
                    Resources.FindObjectsOfTypeAll(Il2CppType.Of<TMP_FontAsset>());
                // The loop stops at the first asset that casts.
                for (int i = 0; i < all.Length && font == null; i++)
                {
                    TMP_FontAsset candidate = all[i]?.TryCast<TMP_FontAsset>();
                    if (candidate != null) font = candidate;
                }
            });

            return font;
        }
    }
}
