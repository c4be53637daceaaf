// Stand-in for TextMeshPro as the game's Il2Cpp build exposes it (Il2CppTMPro), not the real library:
// a text component that keeps its settings, with nothing drawn.
using UnityEngine;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        Center,
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
        // Host control: a font the game has loaded.
        public TMP_FontAsset(string name) => this.name = name;
    }

    public static class TMP_Settings
    {
        // Host control: the font TextMeshPro falls back to.
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        private RectTransform _rectTransform;
        private Material _fontMaterial;

        public float fontSize { get; set; } = 36f;

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public string text { get; set; } = "";

        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;

        public bool richText { get; set; } = true;

        public bool enableWordWrapping { get; set; } = true;

        public Color color { get; set; } = Color.white;

        /// <summary>
        /// Only stored here; in TextMeshPro, setting outlineWidth also writes it into the label's
        /// material as _OutlineWidth.
        /// </summary>
        public float outlineWidth { get; set; }

        // A text object's transform is a RectTransform; here it is added beside the plain one.
        public RectTransform rectTransform
            => _rectTransform != null ? _rectTransform : _rectTransform = gameObject.AddComponent<RectTransform>();

        // The label's own copy of the font's material, made when first asked for, with the
        // distance-field shader's properties (unity_GUIZTestMode starts at LessEqual, 4).
        public Material fontMaterial
        {
            get
            {
                if (_fontMaterial != null) return _fontMaterial;
                _fontMaterial = new Material("_MainTex", "_FaceColor", "_OutlineColor", "_OutlineWidth", "unity_GUIZTestMode");
                _fontMaterial.SetFloat("unity_GUIZTestMode", 4f);
                return _fontMaterial;
            }
        }
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
