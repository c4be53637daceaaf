// Stand-in for BONELAB's item pools (AssetSpawner, Pool, Poolee), not the real game: one pool per
// crate keeps the copies that are out and the spare ones, and builds a new copy when no spare is left.
using System;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Pool
{
    public class AssetSpawner : MonoBehaviour
    {
        public static AssetSpawner _instance;

        public Il2CppSystem.Collections.Generic.List<Pool> _poolList = new();

        // Host control: puts a crate in the game, creating its pool (and the spawner itself the first
        // time). A crate whose barcode is already known keeps its pool.
        public static Pool Register(SpawnableCrate crate)
        {
            if (crate == null) throw new ArgumentNullException(nameof(crate));
            if (_instance == null)
            {
                var go = new GameObject("[AssetSpawner]");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _instance = go.AddComponent<AssetSpawner>();
            }

            var known = Find(crate.Barcode.ID);
            if (known != null) return known;

            var pool = new Pool(crate);
            _instance._poolList.Add(pool);
            return pool;
        }

        internal static Pool Find(string barcode)
        {
            if (_instance == null || barcode == null) return null;
            foreach (var pool in _instance._poolList)
                if (pool?._crate != null && pool._crate.Barcode.ID == barcode) return pool;
            return null;
        }

        // Spawns a copy of the crate with this barcode; null, with a line on standard output, when no
        // pool knows the barcode.
        internal static GameObject Spawn(string barcode, Vector3 position, Quaternion rotation, Vector3 scale,
                                         Action<GameObject> spawnAction, Action<GameObject> despawnAction)
        {
            var pool = Find(barcode);
            if (pool == null)
            {
                Console.WriteLine($"[AssetSpawner] no crate with barcode '{barcode}'");
                return null;
            }
            return pool.Spawn(position, rotation, scale, spawnAction, despawnAction);
        }

        // A level going takes every copy out in it with it; the pools and their loaded assets stay.
        internal static void ClearLevel()
        {
            if (_instance == null) return;
            foreach (var pool in _instance._poolList) pool?.Clear();
        }
    }

    public class Pool : Il2CppSystem.Object
    {
        // A hand-held item is about half a metre across; an NPC stands about as tall as a person.
        private static readonly Vector3 ItemSize = new(0.5f, 0.5f, 0.5f);
        private static readonly Vector3 NpcSize = new(0.6f, 1.8f, 0.6f);

        public SpawnableCrate _crate;
        public string _prefabName;

        // Every copy this pool made that still exists, and of those the ones out and the spare ones.
        public Il2CppSystem.Collections.Generic.List<Poolee> _objects = new();
        public Il2CppSystem.Collections.Generic.List<Poolee> _spawned = new();
        public Il2CppSystem.Collections.Generic.List<Poolee> _despawned = new();

        public bool _hasTemplateObject;
        public bool _isTemplateLoading;
        public GameObject _templateObject;

        internal Pool(SpawnableCrate crate)
        {
            _crate = crate;
            _prefabName = crate.Title;
        }

        internal GameObject Spawn(Vector3 position, Quaternion rotation, Vector3 scale,
                                  Action<GameObject> spawnAction, Action<GameObject> despawnAction)
        {
            // An unloaded crate loads its asset again before anything of it can be made.
            if (!_hasTemplateObject || _templateObject == null)
            {
                _isTemplateLoading = true;
                _templateObject = _crate.MainAsset.Load();
                _hasTemplateObject = true;
                _isTemplateLoading = false;
            }

            var poolee = TakeSpare() ?? Build();
            var go = poolee.gameObject;
            Dress(poolee);
            Place(poolee, position, rotation, scale);
            go.SetActive(true);
            poolee.Entity.IsDespawned = false;
            poolee.DespawnAction = despawnAction;
            _spawned.Add(poolee);
            spawnAction?.Invoke(go);
            return go;
        }

        // Takes back a copy that is out: it becomes a spare.
        internal void Return(Poolee poolee)
        {
            if (!_spawned.Remove(poolee)) return;
            _despawned.Add(poolee);
            poolee.Entity.IsDespawned = true;
            poolee.gameObject.SetActive(false);
            var action = poolee.DespawnAction;
            poolee.DespawnAction = null;
            action?.Invoke(poolee.gameObject);
        }

        // The first spare copy still there, if any; destroyed ones are dropped on the way.
        private Poolee TakeSpare()
        {
            while (_despawned.Count > 0)
            {
                var poolee = _despawned[0];
                _despawned.RemoveAt(0);
                if (poolee != null) return poolee;
                _objects.Remove(poolee);
            }
            return null;
        }

        // A new copy: the entity and its control on the root, one body with a collider and a renderer
        // below it, and the part that makes it a gun, a magazine or an NPC.
        private Poolee Build()
        {
            // The copy is put together from bare components and takes only mesh and material from
            // the template; the game's pool instantiates the loaded prefab.
            var go = new GameObject(_crate.Title);
            var poolee = go.AddComponent<Poolee>();
            var entity = go.AddComponent<MarrowEntity>();
            var host = go.AddComponent<InteractableHost>();

            var bodyGo = new GameObject(_crate.Title + " body");
            bodyGo.transform.SetParent(go.transform);
            var body = bodyGo.AddComponent<MarrowBody>();
            body.Colliders = new[] { bodyGo.AddComponent<Collider>() };
            bodyGo.AddComponent<MeshFilter>();
            bodyGo.AddComponent<Renderer>();
            entity.Bodies = new[] { body };
            entity.AnchorBody = body;

            switch (_crate.Kind)
            {
                case CrateKind.Gun:
                    go.AddComponent<Gun>();
                    go.AddComponent<WeaponSlot>().interactableHost = host;
                    break;
                case CrateKind.Magazine:
                    go.AddComponent<Magazine>();
                    break;
                case CrateKind.Npc:
                    go.AddComponent<AIBrain>();
                    break;
            }

            poolee.Pool = this;
            poolee.Entity = entity;
            _objects.Add(poolee);
            return poolee;
        }

        // A copy draws with the mesh and material of the template loaded now.
        private void Dress(Poolee poolee)
        {
            var mesh = _templateObject.GetComponent<MeshFilter>()?.sharedMesh;
            var material = _templateObject.GetComponent<Renderer>()?.sharedMaterial;
            foreach (var filter in poolee.gameObject.GetComponentsInChildren<MeshFilter>(true)) filter.sharedMesh = mesh;
            foreach (var renderer in poolee.gameObject.GetComponentsInChildren<Renderer>(true)) renderer.sharedMaterial = material;
        }

        private void Place(Poolee poolee, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var size = _crate.Kind == CrateKind.Npc ? NpcSize : ItemSize;
            size = new Vector3(size.x * scale.x, size.y * scale.y, size.z * scale.z);

            poolee.transform.position = position;
            poolee.transform.rotation = rotation;
            foreach (var body in poolee.Entity.Bodies)
            {
                body.transform.position = position;
                body.transform.rotation = rotation;
                // Unity's Collider.bounds is read-only; this stub's Collider takes the box as
                // given, sized from ItemSize or NpcSize times scale.
                foreach (var collider in body.Colliders) collider.bounds = new Bounds(position, size);
            }
        }

        // Destroys every copy, out or spare.
        internal void Clear()
        {
            foreach (var poolee in _objects)
                if (poolee != null) UnityEngine.Object.Destroy(poolee.gameObject);
            _objects.Clear();
            _spawned.Clear();
            _despawned.Clear();
        }
    }

    public class Poolee : MonoBehaviour
    {
        internal Pool Pool;
        internal MarrowEntity Entity;
        internal Action<GameObject> DespawnAction;

        // Gives this copy back to its pool.
        public void Despawn() => Pool?.Return(this);
    }
}
