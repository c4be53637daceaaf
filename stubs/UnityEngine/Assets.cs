// Stand-in for Unity's assets (textures, meshes, materials) and Resources, not the engine's:
// an asset is a plain object with its settings in fields, and nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Texture : Object
    {
        protected Texture() { }

        // Host control: the limits last set by SetGlobalAnisotropicFilteringLimits (-1 = the default).
        public static int GlobalAnisotropicMin { get; private set; } = -1;

        // Host control: see GlobalAnisotropicMin.
        public static int GlobalAnisotropicMax { get; private set; } = -1;

        public static void SetGlobalAnisotropicFilteringLimits(int forcedAnisoLevel, int globalAnisoLevel)
        {
            GlobalAnisotropicMin = forcedAnisoLevel;
            GlobalAnisotropicMax = globalAnisoLevel;
        }

        public int width { get; protected set; }

        public int height { get; protected set; }

        public float mipMapBias { get; set; }

        public int mipmapCount { get; protected set; } = 1;
    }

    public class Texture2D : Texture
    {
        private readonly bool _mipChain;

        public Texture2D(int width, int height) : this(width, height, true) { }

        // Host control: a texture with or without a mip chain (Unity's own overload takes a format too).
        public Texture2D(int width, int height, bool mipChain)
        {
            _mipChain = mipChain;
            Resize(width, height);
        }

        // Reads the size from a PNG's header, as the picture itself is never drawn here.
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            Resize(w, h);
            return true;
        }

        private void Resize(int w, int h)
        {
            width = w;
            height = h;
            int levels = 1;
            for (int size = Math.Max(w, h); _mipChain && size > 1; size /= 2) levels++;
            mipmapCount = levels;
        }
    }

    public class Mesh : Object
    {
    }

    public class Material : Object
    {
        private readonly HashSet<string> _shaderProperties;
        private readonly Dictionary<string, float> _floats = new();
        private readonly Dictionary<string, Texture> _textures = new();

        // Host control: a material whose shader declares these properties.
        public Material(params string[] shaderProperties) => _shaderProperties = new HashSet<string>(shaderProperties ?? Array.Empty<string>());

        public bool HasProperty(string name) => _shaderProperties.Contains(name);

        public void SetFloat(string name, float value) => _floats[name] = value;

        public float GetFloat(string name) => _floats.TryGetValue(name, out var value) ? value : 0f;

        // Host control: gives the material a texture (Unity's own setter, which src/ does not call).
        public void SetTexture(string name, Texture value) => _textures[name] = value;

        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var value) ? value : null;
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Il2CppSystem.Type type)
            => (ScriptableObject)Activator.CreateInstance(type.ManagedType, true);
    }

    public static class Resources
    {
        // Every live object of the type, inactive ones and assets included.
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
            => new(Object.Live.Where(type.ManagedType.IsInstanceOfType).ToArray());

        // Destroys the textures, meshes and materials that nothing in the game refers to any more
        // (objects that are not such assets, and assets marked DontUnloadUnusedAsset, are the roots),
        // then collects garbage.
        public static void UnloadUnusedAssets()
        {
            static bool IsAsset(Object o) => o is Texture or Mesh or Material;
            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            var work = new Stack<object>(Object.Live.Where(o => !IsAsset(o) || (o.hideFlags & HideFlags.DontUnloadUnusedAsset) != 0));
            while (work.Count > 0)
            {
                var item = work.Pop();
                if (!seen.Add(item)) continue;
                for (var t = item.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        Reach(field.GetValue(item), work);
            }
            foreach (var asset in Object.Live.Where(o => IsAsset(o) && !seen.Contains(o)).ToArray())
                Object.Destroy(asset);
            GC.Collect();
        }

        private static void Reach(object value, Stack<object> work)
        {
            if (value is Il2CppObjectBase) work.Push(value);
            else if (value is IDictionary dictionary) Reach(dictionary.Values, work);
            else if (value is IEnumerable items and not string)
                foreach (var item in items)
                    if (item is Il2CppObjectBase) work.Push(item);
        }
    }
}
