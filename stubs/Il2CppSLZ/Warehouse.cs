// Stand-in for BONELAB's asset warehouse (barcodes, crates, their assets, level crate spawners), not
// the real game: a crate is a name, a barcode and a kind, and its asset is a template object in memory.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode : Il2CppSystem.Object
    {
        public Barcode(string id) => ID = id ?? "";

        public string ID { get; }

        public override string ToString() => ID;
    }

    // What a spawned copy of a crate is, so the spawner can build the right parts for it.
    public enum CrateKind
    {
        Prop,
        Gun,
        Magazine,
        Npc,
    }

    public class SpawnableCrate : ScriptableObject
    {
        // Host control: a crate the host puts in the warehouse (then hands to AssetSpawner.Register).
        public SpawnableCrate(string barcode, string title, CrateKind kind)
        {
            Barcode = new Barcode(barcode);
            Title = title ?? "";
            name = Title;
            Kind = kind;
            MainAsset = new MarrowAsset(Title);
        }

        public Barcode Barcode { get; }

        public string Title { get; }

        // Host control: read by the spawner to build a copy.
        public CrateKind Kind { get; }

        public MarrowAsset MainAsset { get; }
    }

    // The crate's loaded prefab: the template the pool copies from, with the mesh and material its
    // copies draw with, held until it is unloaded.
    public class MarrowAsset : Il2CppSystem.Object
    {
        private readonly string _title;
        private GameObject _asset;
        private Mesh _mesh;
        private Material _material;

        internal MarrowAsset(string title) => _title = title;

        // Loading here finishes within the call, so the asset is never seen half loaded.
        public bool IsLoading { get; private set; }

        internal GameObject Load()
        {
            if (_asset != null) return _asset;
            IsLoading = true;
            _asset = new GameObject(_title + " (template)");
            _asset.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_asset);
            _mesh = new Mesh { name = _title };
            _material = new Material { name = _title };
            _asset.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _asset.AddComponent<Renderer>().sharedMaterial = _material;
            IsLoading = false;
            return _asset;
        }

        // Releases the loaded template with its mesh and material; false when nothing was loaded.
        public bool UnloadAsset(bool releaseHandle)
        {
            if (_asset == null) return false;
            UnityEngine.Object.Destroy(_asset);
            UnityEngine.Object.Destroy(_mesh);
            UnityEngine.Object.Destroy(_material);
            _asset = null;
            _mesh = null;
            _material = null;
            return true;
        }
    }

    public class LevelCrate : ScriptableObject
    {
        // Host control: a level the host can load (register it in SceneStreamer.Levels).
        public LevelCrate(string barcode, string title)
        {
            Barcode = new Barcode(barcode);
            Title = title ?? "";
            name = Title;
        }

        public string Title { get; }

        public Barcode Barcode { get; }
    }

    // A spawner placed in a level: it spawns its crate through the pools and is told what came out.
    public class CrateSpawner : MonoBehaviour
    {
        // Host control: the barcode of the crate this spawner places.
        public string crateBarcode;

        // Host control: spawn the crate where the spawner stands, as the level does on load. Returns
        // the copy, or null for a barcode no pool knows.
        public GameObject SpawnNow()
        {
            var go = Pool.AssetSpawner.Spawn(crateBarcode, transform.position, transform.rotation, Vector3.one, null, null);
            if (go != null) OnPooleeSpawn(go);
            return go;
        }

        // The game calls this with each copy the spawner placed; mods hook it by name. Nothing else
        // here needs to know.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPooleeSpawn(GameObject go)
        {
        }
    }
}
