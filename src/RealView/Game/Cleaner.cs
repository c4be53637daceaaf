using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using RealView.Core;
using RealView.Settings;
using UnityEngine;
using UnityEngine.SceneManagement;
using Math = System.Math;
using Time = UnityEngine.Time;

namespace RealView.Game
{
    // Finds items a level has left lying around unused and gives them back to their pools, and frees
    // spare copies and assets nobody uses. A level takes a while to spawn the items it comes with, so
    // the cleaner waits a moment after each load before it looks.
    //
    // Safety rests on one rule: if the game knows an item is being held, holstered, attached, seated in
    // or inserted, that item is kept, whatever the clock says.
    internal sealed class Cleaner
    {
        // Work done on the game's thread in one frame, at most. A big level has tens of thousands of
        // items; left to itself each frame the sweep stays small.
        private const int UnitsPerFrame = 14;

        // The pause between two looks at the same pools.
        private const float SweepPauseSeconds = 2f;

        // What to wait before looking for the spawners again when the game has none.
        private const float NoSpawnerRetrySeconds = 5f;

        // The pause after a removal, and between two unloads when the view is calm.
        private const float RemoveGapSeconds = 0.35f;
        private const float UnloadGapSeconds = 4f;

        // On level load the cleaner keeps quiet for a moment so the items it comes with can spawn.
        private const float SettleSeconds = 5f;

        private const float NearMeters = 3f;

        // Highest reach ever counted, and how much of an item is read for it. Keeps a broken bounds
        // reading from making one item look within reach of everything.
        private const int MaxReachBodies = 32;
        private const int MaxReachColliders = 48;
        private const float MaxReachMeters = 25f;

        // Between two spare-copy removals, to let the game's own bookkeeping settle.
        private const float TrimGapSeconds = 0.2f;

        // Times one pool's walk starts again because the game changed the list it was walking.
        private const int MaxPoolRestarts = 3;

        // Beyond this distance, in meters, something counts as out of sight.
        private const float SeenSq = 60f * 60f;

        // Beyond this something counts as far, which is what 'Farther things sooner' reads.
        private const float FarSq = 40f * 40f;

        // Within about 75 degrees of where the player is facing.
        private const float SeenCos = 0.26f;

        // When one unload costs a noticeable hitch, the next one waits much longer.
        private const float SlowUnloadMs = 8f;
        private const float SlowUnloadGapSeconds = 45f;
        private const float UrgentUnloadGapSeconds = 0.25f;

        // Freeing a copy disturbs the frame, so it waits for a moment the player is not turning fast.
        private const float CalmDegreesPerSecond = 12f;
        private const float CalmSeconds = 0.4f;

        // Most controls kept per item.
        private const int MaxHosts = 8;

        // How long a clean now lasts, and the least time between two deep cleans.
        private const float BoostSeconds = 45f;
        private const float DeepCleanGapSeconds = 300f;

        // After this many failed steps the cleaner steps aside for the rest of the session.
        private const int MaxErrors = 25;

        private const float ReportSeconds = 600f;
        private const float PresenceSeconds = 12f;

        // Set while a multiplayer session is running; nothing is removed then.
        private bool _networked;

        // Where the player is, in world space, sampled at the start of each sweep.
        private bool _hasHead;
        private float _hx, _hy, _hz;
        private float _fx, _fy, _fz;

        // How long each item and each pool has been idle, counted in play time.
        private readonly IdleTracker _idle = new IdleTracker();
        private readonly PoolTracker _poolIdle = new PoolTracker();
        private readonly CleanerSettings _settings = new CleanerSettings();

        /// <summary>
        /// This is keyed by the poolee's instance id.
        /// </summary>
        private readonly Dictionary<int, Item> _items = new Dictionary<int, Item>();

        // Keyed by the pool's native pointer.
        private readonly Dictionary<long, PoolInfo> _pools = new Dictionary<long, PoolInfo>();
        private readonly HashSet<int> _aliveItems = new HashSet<int>();
        private readonly HashSet<long> _alivePools = new HashSet<long>();
        private readonly HashSet<int> _holstered = new HashSet<int>();
        /// <summary>
        /// These are poolee ids whose visit threw; they are skipped until the next level.
        /// </summary>
        private readonly HashSet<int> _badItems = new HashSet<int>();

        // Item -> the sweep it was last seen placed by a level spawner in.
        private readonly Dictionary<int, int> _mapPlaced = new Dictionary<int, int>();

        private readonly Queue<Item> _removals = new Queue<Item>();
        private readonly Queue<PoolJob> _trims = new Queue<PoolJob>();
        private readonly Queue<PoolJob> _unloads = new Queue<PoolJob>();
        private readonly List<string> _removedNames = new List<string>();
        private readonly List<int> _scratchInts = new List<int>();
        private readonly List<long> _scratchLongs = new List<long>();

        private bool _sweeping;
        private int _sweepNumber;
        private Il2CppSystem.Collections.Generic.List<Pool> _poolList;
        private int _poolCount;
        private int _poolIndex;
        private Pool _curPool;
        private PoolInfo _curInfo;
        private Il2CppSystem.Collections.Generic.List<Poolee> _curSpawned;
        private int _curSpawnedCount;
        private int _itemIndex;

        // The item the sweep last looked at, to notice the game changing its list under it.
        private int _lastVisited;
        private int _poolRestarts;
        private int _errorsAtSweepStart;

        private bool _firstSweep = true;
        private bool _present = true;
        private bool _tracking;

        private float _boostUntil = -1f;
        private float _lastDeepClean = -1000f;
        private float _play;
        private float _lastFrame;
        private float _nextSweep;
        private float _settleUntil;
        private float _nextRemove;
        private float _nextUnload;
        private float _nextTrim;
        /// <summary>
        /// The first report comes 10 minutes in.
        /// </summary>
        private float _nextReport = ReportSeconds;

        // Until when the player counts as present, and where the head was at the last sample.
        private float _presentUntil;
        private float _px, _py, _pz;
        private float _pfx, _pfy, _pfz;
        private bool _hadHead;

        // How fast the player's view was turning, measured between two unloads.
        private float _calmSince = float.NaN;
        private float _calmAt;
        private float _nextCalmUnload;
        private float _cfx, _cfy, _cfz;

        // Lets tests count play time without a player there.
        internal bool TestAlwaysPresent;

        // How much a step's time counts for. Used only by the tests, for the pieces that run on the
        // frame clock; a test of them sets it back when they are done.
        internal float TestTimeScale = 1f;

        private bool _disabled;
        private int _errors;

        public event Action<string> Cleaned;
        public event Action<string> DeepClean;

        public int Watching => _items.Count;
        public int PoolCount => _pools.Count;

        // What has been done in this session, whether or not a level is loaded now.
        public int Removed { get; private set; }
        public int Trimmed { get; private set; }
        public int Unloaded { get; private set; }

        // How many items level spawners have placed since the level loaded.
        public int MapSpawns { get; private set; }

        // How many levels have had their first full look, which decides what each level came with.
        public int LevelScans { get; private set; }

        // How many items the current level came with.
        public int MapItems
        {
            get
            {
                int n = 0;
                foreach (var kv in _items) if (kv.Value.MapPlaced) n++;

                return n;
            }
        }

        public string LastAction { get; private set; } = "Nothing cleaned yet";
        public bool Paused => _networked;
        public bool Broken => _disabled;

        // False once unloading an asset has failed; from then on a pool that would be unloaded is only
        // marked as such. Latches for the rest of the session.
        public bool UnloadWorks { get; private set; } = true;

        // How long this session has counted, in minutes. For the project's own figures.
        public float PlayMinutes => _play / 60f;

        public string Status
        {
            get
            {
                if (_disabled) return "Smart Cleaner stopped after errors";
                if (!Prefs.Cleaner.Value) return "Smart Cleaner off";
                if (_networked) return "Paused in multiplayer";
                if (!_tracking) return "Waiting for a level";

                return $"Watching {_items.Count} items · {_pools.Count} pools";
            }
        }

        // The session's own figures, short enough for a settings row.
        public string Totals => $"Removed {Removed} · spares {Trimmed} · unloaded {Unloaded}";

        #region Recognising map placement

        // The level spawner is hooked at its return: the items it places are marked as the level's own.
        // What cannot be got at simply keeps the equally safe answer that the item was not of the map.
        public void Patch(HarmonyLib.Harmony harmony)
        {
            MethodInfo target = typeof(CrateSpawner).GetMethod("OnPooleeSpawn",
                                                              BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (target == null)
            {
                Log.Warn("Smart Cleaner: the level spawner hook was not found; items a level spawns late are treated like yours.");
                return;
            }

            // Harmony fills the postfix's go parameter by name, so it must match the spawner
            // method's parameter name.
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(Cleaner).GetMethod(nameof(AfterMapSpawn),
                                                                                       BindingFlags.Static | BindingFlags.NonPublic)));
        }

        static void AfterMapSpawn(GameObject go)
        {
            // Errors are swallowed so the hook never disturbs the game's spawn.
            try { Engine.Instance?.Cleaner.NoteMapSpawn(go); }
            catch { }
        }

        void NoteMapSpawn(GameObject go)
        {
            if (go == null) return;

            // Spawns without a Poolee are not pool items and are ignored.
            Poolee poolee = go.GetComponent<Poolee>();
            if (poolee == null) return;

            int id = poolee.GetInstanceID();
            // This is recorded even before any sweep has seen the item; Inspect reads it when the
            // item is first visited.
            _mapPlaced[id] = _sweepNumber;

            // Already out at this moment: the easy case of items the level placed before anything else.
            if (_items.TryGetValue(id, out var item)) item.MapPlaced = true;

            MapSpawns++;
        }

        #endregion

        #region Resets

        // The map is going: nothing tracked matters any more.
        public void OnLevelLoading()
        {
            Reset();
        }

        // A level that loads while tracking starts from scratch, and the cleaner waits for its items to spawn.
        public void OnLevelLoaded()
        {
            // When a loading event came first, Reset has already run.
            if (_tracking) Reset();

            // No sweep starts until the level's own items have had 5 s to spawn.
            _settleUntil = Clock.Now + SettleSeconds;
            _nextSweep = _settleUntil;
        }

        /// <summary>
        /// Totals, play time, the error count and LevelScans survive this; everything tied to the
        /// level goes.
        /// </summary>
        void Reset()
        {
            _idle.Clear();
            _poolIdle.Clear();
            _items.Clear();
            _pools.Clear();
            _aliveItems.Clear();
            _alivePools.Clear();
            _holstered.Clear();
            _badItems.Clear();
            _mapPlaced.Clear();
            MapSpawns = 0;
            _removals.Clear();
            _trims.Clear();
            _unloads.Clear();
            _removedNames.Clear();
            _sweeping = false;
            _firstSweep = true;
            _poolList = null;
            _curPool = null;
            _curInfo = null;
            _curSpawned = null;
            _tracking = false;
            _networked = false;
            _hadHead = false;
            _present = true;
        }

        #endregion

        // The clean-now action spends its reach at once rather than waiting out the idle time.
        public void CleanNow()
        {
            _boostUntil = Clock.Now + BoostSeconds;
            // A running sweep keeps the settings it read. The boost takes effect when the next
            // sweep begins.
            if (!_sweeping) _nextSweep = 0;
        }

        // How long the clean now would reach, in minutes: the same numbers the sweep works from.
        public float BoostMinutes()
        {
            var settings = new CleanerSettings { IdleMinutes = Prefs.CleanerMinutes.Value,
                                                 Pressure = MemoryLevel.Critical };

            // This is read at critical pressure, which is the level a clean now gives the sweep.
            return settings.LimitSeconds(false, false) / 60f;
        }

        #region Frame

        // Called once a frame; loading and paused are read from the game by the caller.
        public void Update(bool loading, bool paused, MemoryGuard memory)
        {
            float now = Clock.Now;
            // The frame time is clamped to 0..0.1 s, so a 2 s hitch adds only 0.1 s of play time.
            float dt = Math.Min(0.1f, Math.Max(0f, now - _lastFrame));
            // This is kept current even while the cleaner is off or disabled.
            _lastFrame = now;

            if (_disabled) return;

            if (!Prefs.Cleaner.Value)
            {
                // Turning the cleaner off drops everything tracked, so turning it back on starts
                // like a new level.
                if (_tracking) Reset();
                return;
            }

            if (loading)
            {
                // Whatever is not there yet keeps its place in line; what is there is checked when the
                // level is out again.
                if (_sweeping) _sweeping = false;
                return;
            }

            // No play time is counted during the settle time either.
            if (now < _settleUntil) return;

            if (!paused)
            {
                // Play time, which idle times are measured in, only runs while the game is not
                // paused and the player is present.
                if (_present || TestAlwaysPresent) _play += dt * TestTimeScale;
            }

            try
            {
                // With memory reclaiming turned off, pending trims and unloads are dropped; what this
                // session already did stays done.
                if (!Prefs.ReclaimMemory.Value)
                {
                    // The pools of dropped jobs become free to be queued again.
                    if (_trims.Count > 0 || _unloads.Count > 0) CancelPoolJobs();
                }

                // Urgent lets trims skip their gap and unloads skip the calm check.
                bool urgent = paused || _settings.Pressure == MemoryLevel.Critical;

                // Paused or critical memory lets spare copies go and unloads happen at once; otherwise
                // each waits its gap.
                if (_trims.Count > 0 && (urgent || now >= _nextTrim)) StepTrim(now);
                else if (_removals.Count > 0 && now >= _nextRemove) StepRemove(now);
                else if (_unloads.Count > 0 && now >= _nextUnload) StepUnload(now, urgent);

                if (_sweeping) StepSweep();
                else if (now >= _nextSweep) BeginSweep(now, paused, memory);
            }
            catch (Exception ex)
            {
                // A failing step ends the sweep. The next sweep begins in 5 s, and the failure
                // counts toward the switch-off.
                _sweeping = false;
                _nextSweep = now + 5f;
                Fail("sweep", ex);
            }

            if (now >= _nextReport)
            {
                _nextReport = now + ReportSeconds;
                if (_tracking)
                    Log.Msg($"Smart Cleaner: {Status}; this session: {Totals}; {PlayMinutes:0} min played.");
            }
        }

        void Fail(string where, Exception ex)
        {
            _errors++;
            Log.WarnOnce("cleaner-" + where + ex.GetType().Name, $"[Smart Cleaner] {where}: {ex.GetType().Name}: {ex.Message}");

            // The count drops by one after each sweep with no new error. So errors must build up
            // faster than sweeps forgive them to reach 25.
            if (_errors < MaxErrors) return;

            // Nothing resets _disabled, so the cleaner stays off for the rest of the session.
            _disabled = true;
            Reset();
            Log.Error("Smart Cleaner switched itself off for this session after repeated errors. Nothing else is affected.");
        }

        #endregion

        #region The sweep

        void BeginSweep(float now, bool paused, MemoryGuard memory)
        {
            var spawner = AssetSpawner._instance;
            var pools = spawner != null ? spawner._poolList : null;
            if (pools == null)
            {
                _nextSweep = now + NoSpawnerRetrySeconds;
                return;
            }

            _poolList = pools;
            // Pools added during the sweep are walked next time; StepSweep only ever lowers this
            // count.
            _poolCount = pools.Count;
            _poolIndex = 0;
            _curPool = null;
            _aliveItems.Clear();
            _alivePools.Clear();
            // Sweep numbers age the map-placement records in EndSweep.
            _sweepNumber++;
            _errorsAtSweepStart = _errors;

            ReadSettings(now, memory);
            ReadPlayer();
            SamplePresence(now);
            _networked = InMultiplayer();

            _sweeping = true;
            _tracking = true;

            MaybeDeepClean(now, paused, memory);
        }

        void ReadSettings(float now, MemoryGuard memory)
        {
            _settings.IdleMinutes = Prefs.CleanerMinutes.Value;
            _settings.CleanMapItems = Prefs.CleanMapItems.Value;
            _settings.OnlyWhenUnseen = Prefs.CleanUnseenOnly.Value;
            _settings.FarSooner = Prefs.CleanFarSooner.Value;

            // Memory pressure counts only with the memory guard on and a reading taken; a clean now
            // counts as critical.
            MemoryLevel pressure = Prefs.MemoryGuard.Value && memory != null && memory.HasSample
                               ? memory.Level : MemoryLevel.Ok;

            // A clean now overrides the measured pressure until the boost ends.
            _settings.Pressure = now < _boostUntil ? MemoryLevel.Critical : pressure;
        }

        void ReadPlayer()
        {
            Transform head = null;
            try
            {
                Camera cam = Camera.main;
                head = cam != null ? cam.transform : Player.Head;
            }
            catch { }

            _hasHead = head != null;
            if (_hasHead)
            {
                Vector3 p = head.position;
                Vector3 f = head.forward;
                _hx = p.x; _hy = p.y; _hz = p.z;
                _fx = f.x; _fy = f.y; _fz = f.z;
            }

            // What the player holsters, holds or sits in is kept whatever else is said about it.
            _holstered.Clear();
            try
            {
                RigManager rig = Player.RigManager;
                if (rig == null) return;

                Inventory inv = rig.inventory;
                if (inv != null)
                {
                    AddSlots(inv.bodySlots);
                    AddSlots(inv.specialItems);
                }

                AddHeld(Player.LeftHand);
                AddHeld(Player.RightHand);

                Seat seat = rig.activeSeat;
                if (seat != null) AddEntityOf(seat.gameObject);
            }
            catch (Exception ex)
            {
                // A failure here counts as an error but keeps the head reading taken above.
                Fail("player", ex);
            }
        }

        void SamplePresence(float now)
        {
            if (!_hasHead)
            {
                // Without a head reading the player is not counted as present, so no play time passes.
                _hadHead = false;
                _present = false;
                return;
            }

            float dx = _hx - _px, dy = _hy - _py, dz = _hz - _pz;
            float d = _fx * _pfx + _fy * _pfy + _fz * _pfz;
            // Moving more than about 1 mm or turning more than about 0.1 degrees restarts the 12 s
            // presence window. The first head reading always counts as movement.
            bool moved = !_hadHead || dx * dx + dy * dy + dz * dz > 1.0000001e-6f || d < 0.999998f;
            if (moved) _presentUntil = now + PresenceSeconds;

            _present = now < _presentUntil;
            _px = _hx; _py = _hy; _pz = _hz;
            _pfx = _fx; _pfy = _fy; _pfz = _fz;
            _hadHead = true;
        }

        void AddSlots(Il2CppReferenceArray<SlotContainer> slots)
        {
            if (slots == null) return;

            for (int i = 0, n = slots.Length; i < n; i++)
            {
                SlotContainer slot = slots[i];
                if (slot == null) continue;

                InventorySlotReceiver receiver = slot.inventorySlotReceiver;
                if (receiver == null) continue;

                WeaponSlot weapon = receiver._slottedWeapon;
                if (weapon == null) continue;

                InteractableHost host = weapon.interactableHost;
                // The host's object is preferred, so the entity found is the one for the whole
                // item.
                AddEntityOf(host != null ? host.gameObject : weapon.gameObject);
            }
        }

        void AddHeld(Hand hand)
        {
            if (hand == null) return;

            GameObject go = hand.m_CurrentAttachedGO;
            if (go != null) AddEntityOf(go);
        }

        void AddEntityOf(GameObject go)
        {
            if (go == null) return;

            MarrowEntity entity = go.GetComponentInParent<MarrowEntity>();
            if (entity != null) _holstered.Add(entity.GetInstanceID());
        }

        #endregion

        #region Stepping through the pools

        void StepSweep()
        {
            // A new item costs 5 units and a known one costs 1 plus a quarter of its controls. So
            // one frame looks at up to 14 known items but only 3 new ones, since 5+5+5 takes the
            // budget to -1.
            int budget = UnitsPerFrame;

            // If the game changed the spawned list under the walk, the pool is walked again from the
            // start, a few times at most.
            if (_curPool != null && _curSpawned != null)
            {
                int spawnedCount = _curSpawned.Count;
                // The item just before the index should be the one visited last. Anything else
                // means the game shifted the list, so the pool is walked again from the start.
                if (_itemIndex > 0 && _lastVisited != 0 && _poolRestarts < MaxPoolRestarts)
                {
                    Poolee last = _itemIndex - 1 < spawnedCount ? _curSpawned[_itemIndex - 1] : null;
                    if (last == null || last.GetInstanceID() != _lastVisited)
                    {
                        _itemIndex = 0;
                        _lastVisited = 0;
                        _poolRestarts++;
                        spawnedCount = _curSpawned.Count;
                        _curSpawnedCount = spawnedCount;
                    }
                }

                // The count never grows during a walk, so items spawned after the pool began wait
                // for the next sweep.
                _curSpawnedCount = Math.Min(_curSpawnedCount, spawnedCount);
            }

            // Never let a stale count run past the list.
            _poolCount = Math.Min(_poolCount, _poolList.Count);

            while (budget > 0)
            {
                if (_curPool == null)
                {
                    if (_poolIndex >= _poolCount)
                    {
                        EndSweep();
                        return;
                    }

                    Pool pool = _poolList[_poolIndex];
                    // Each pool slot costs a unit, even an empty one.
                    budget--;

                    if (pool == null)
                    {
                        _poolIndex++;
                        continue;
                    }

                    BeginPool(pool);
                    continue;
                }

                if (_itemIndex < _curSpawnedCount)
                {
                    // Each item is looked at on its own, with nothing shared between two that fail: one
                    // odd item must never stop its neighbours being checked.
                    Poolee poolee = null;
                    try
                    {
                        poolee = _curSpawned[_itemIndex++];

                        // Cleared until the item is known to be readable; VisitItem sets it.
                        _lastVisited = 0;

                        budget -= VisitItem(poolee);
                    }
                    catch (Exception ex)
                    {
                        // A failing item costs 2 units and is skipped for the rest of the level.
                        budget -= 2;
                        try { if (poolee != null) _badItems.Add(poolee.GetInstanceID()); }
                        catch { }
                        Fail("item", ex);
                        // Reset has emptied the lists, so the walk stops here.
                        if (_disabled) break;
                    }

                    continue;
                }

                EndPool();
                budget--;
            }
        }

        void BeginPool(Pool pool)
        {
            long key = pool.Pointer.ToInt64();
            _alivePools.Add(key);

            if (!_pools.TryGetValue(key, out var info))
            {
                info = new PoolInfo { Key = key, Title = TitleOf(pool) };
                _pools[key] = info;
            }

            _curPool = pool;
            _curInfo = info;
            _curSpawned = pool._spawned;
            _curSpawnedCount = _curSpawned != null ? _curSpawned.Count : 0;

            // A pool known to have no entity, or to be the player's own, has its items skipped.
            _itemIndex = info.NoEntity || info.Protected ? _curSpawnedCount : 0;
            _lastVisited = 0;
            _poolRestarts = 0;
        }

        void EndPool()
        {
            Pool pool = _curPool;
            PoolInfo info = _curInfo;

            _curPool = null;
            _curSpawned = null;
            _poolIndex++;

            // A pool with a pending job is not looked at again until that job is done or dropped.
            if (info.Protected || info.Queued || !Prefs.ReclaimMemory.Value) return;

            int spawned = Count(pool._spawned);
            int spare = Count(pool._despawned);

            // A pool none of whose items was inspected is classified from one of its spare copies.
            if (!info.Inspected && spare > 0)
            {
                // The first spare copy stands in for the whole pool.
                Poolee sample = pool._despawned[0];
                if (sample != null) Classify(sample.gameObject, FindEntity(sample.gameObject), info);
            }

            if (!info.Inspected || info.NoEntity || info.Protected) return;

            PoolAction action = _poolIdle.Observe(info.Key, spawned, spare, _settings, _play);
            if (action == PoolAction.None) return;

            if (action == PoolAction.Unload)
            {
                // With unloading off, or nothing loaded to free, the pool is only marked as unloaded.
                if (!UnloadWorks || !pool._hasTemplateObject)
                {
                    _poolIdle.MarkUnloaded(info.Key);
                    return;
                }
            }

            info.Queued = true;

            // The spawned count is kept so a trim can tell whether the pool has been drawn from
            // since.
            var job = new PoolJob { Pool = pool, Info = info, Spawned = spawned };
            if (action == PoolAction.Trim) _trims.Enqueue(job);
            else _unloads.Enqueue(job);
        }

        void EndSweep()
        {
            _sweeping = false;
            _nextSweep = Clock.Now + SweepPauseSeconds;

            // What was not seen this time and is no longer out has gone: taken back, destroyed with its
            // pool, or placed by a level that is no longer loaded.
            _scratchInts.Clear();
            foreach (var kv in _items)
                if (!_aliveItems.Contains(kv.Key))
                {
                    // An item not visited this sweep but still out keeps its entry and its idle
                    // time, as happens when the game changed the list under the walk.
                    if (StillOut(kv.Value)) _aliveItems.Add(kv.Key);
                    else _scratchInts.Add(kv.Key);
                }

            foreach (int id in _scratchInts) _items.Remove(id);

            _idle.KeepOnly(_aliveItems);

            // Map placements older than the last sweep are dropped once their item is gone.
            _scratchInts.Clear();
            foreach (var kv in _mapPlaced)
                if (kv.Value < _sweepNumber - 1 && !_aliveItems.Contains(kv.Key)) _scratchInts.Add(kv.Key);

            foreach (int id in _scratchInts) _mapPlaced.Remove(id);

            // A sweep without new errors forgives one old one.
            if (_errors > 0 && _errors == _errorsAtSweepStart) _errors--;

            _poolIdle.KeepOnly(_alivePools);

            _scratchLongs.Clear();
            foreach (long key in _pools.Keys)
                if (!_alivePools.Contains(key)) _scratchLongs.Add(key);

            foreach (long key in _scratchLongs) _pools.Remove(key);

            // Only the first full sweep after a level load counts as a scan; Reset sets the flag
            // again.
            if (_firstSweep)
            {
                _firstSweep = false;
                LevelScans++;
                Log.Msg($"Smart Cleaner: level scanned, {_items.Count} items in {_pools.Count} pools belong to the map ({MapSpawns} from its spawners).");
            }
        }

        // How many units of work the item cost: a new item costs more than one already known, and every
        // four of its controls add one.
        int VisitItem(Poolee poolee)
        {
            if (poolee == null) return 1;

            int id = poolee.GetInstanceID();

            // Set before anything below can stop the walk, so a changed list is noticed.
            _lastVisited = id;

            if (_badItems.Contains(id)) return 1;

            int units = 1;

            if (!_items.TryGetValue(id, out var item))
            {
                item = Inspect(poolee, id, _curPool, _curInfo);
                units = 5;

                // An item that cannot be tracked because of its pool ends the walk of that pool.
                if (item == null)
                {
                    if (_curInfo.NoEntity || _curInfo.Protected)
                    {
                        _itemIndex = _curSpawnedCount;
                        _lastVisited = 0;
                    }

                    return units;
                }

                _items[id] = item;
            }

            _aliveItems.Add(id);
            // Everything out at the first look after a load is taken as the level's own.
            if (_firstSweep) item.MapPlaced = true;
            // This is refreshed on every visit, so the record never ages out while the item is
            // out.
            if (item.MapPlaced) _mapPlaced[id] = _sweepNumber;

            // The entity itself can be gone between one sweep and the next; a dead reference is dropped
            // here, without being decided about.
            if (item.Entity == null)
            {
                _items.Remove(id);
                _idle.Forget(id);
                return units;
            }

            var observation = Observe(item);

            // Queued stops an item from entering the queue twice. In multiplayer nothing is
            // queued.
            if (_idle.Observe(id, observation, _settings, _play) == CleanVerdict.Remove &&
                !_networked && !item.Queued)
            {
                item.Queued = true;
                _removals.Enqueue(item);
            }

            // Eight controls add 2 units, so a known item costs at most 3 units.
            return units + (item.Hosts.Length >> 2);
        }

        // One entity is worked out once: which controls it has and how far it reaches. Nothing here is
        // needed again for as long as the item stays tracked.
        Item Inspect(Poolee poolee, int id, Pool pool, PoolInfo info)
        {
            GameObject go = poolee.gameObject;
            MarrowEntity entity = FindEntity(go);

            Classify(go, entity, info);
            // Items from a pool marked as having no entity, or as holding the player's rig, are
            // not tracked.
            if (entity == null || info.NoEntity || info.Protected) return null;

            var item = new Item
            {
                Id = id,
                EntityId = entity.GetInstanceID(),
                Info = info,
                Pool = pool,
                Poolee = poolee,
                Entity = entity,

                // Something out at the first look, or placed by a level spawner, is something the level
                // came with.
                MapPlaced = _firstSweep || _mapPlaced.ContainsKey(id)
            };

            MarrowBody body = entity.AnchorBody;
            item.Anchor = body != null ? body.transform : entity.transform;
            item.Reach = ReachOf(entity, item.Anchor.position);

            if (info.Kind == ItemKind.Magazine) item.Magazine = go.GetComponentInChildren<Magazine>(true);
            if (info.Kind == ItemKind.Npc) item.Brain = go.GetComponentInChildren<AIBrain>(true);

            var hosts = go.GetComponentsInChildren<InteractableHost>(true);
            // At most 8 controls are kept. Hands on any controls beyond those are not seen by
            // InUse.
            int count = hosts != null ? Math.Min(MaxHosts, hosts.Length) : 0;
            item.Hosts = new InteractableHost[count];
            for (int i = 0; i < count; i++) item.Hosts[i] = hosts[i];

            return item;
        }

        // The entity sits on the item's root or below it.
        static MarrowEntity FindEntity(GameObject go)
        {
            MarrowEntity own = go.GetComponent<MarrowEntity>();
            return own != null ? own : go.GetComponentInChildren<MarrowEntity>(true);
        }

        static void Classify(GameObject go, MarrowEntity entity, PoolInfo info)
        {
            // A pool's classification comes from the first item or spare copy looked at and is
            // never revised.
            if (info.Inspected) return;

            info.Inspected = true;
            info.NoEntity = entity == null;
            if (info.NoEntity) return;

            // A pool whose object holds a RigManager is the player's own and is never touched.
            info.Protected = go.GetComponentInChildren<RigManager>(true) != null;
            info.Kind = go.GetComponentInChildren<AIBrain>(true) != null ? ItemKind.Npc
                      : go.GetComponentInChildren<Gun>(true)     != null ? ItemKind.Gun
                      : go.GetComponentInChildren<Magazine>(true) != null ? ItemKind.Magazine
                      : ItemKind.Other;
        }

        ItemObservation Observe(Item item)
        {
            MarrowEntity entity = item.Entity;
            bool inUse = InUse(item, entity);

            Vector3 at = item.Anchor != null ? item.Anchor.position : entity.transform.position;
            float dx = at.x - _hx, dy = at.y - _hy, dz = at.z - _hz;
            float d = dx * dx + dy * dy + dz * dz;

            // The item's reach widens what counts as near, so a large item is near when any part of it is.
            float near = NearMeters + item.Reach;

            // A reach of 2 m makes the near radius 5 m, which is compared squared as 25.
            bool close = _hasHead && d < near * near;
            // Without a head reading nothing is close or far, and everything counts as visible.
            bool visible = true;
            if (_hasHead)
            {
                if (d > SeenSq || entity.IsCulled) visible = false;
                else visible = dx * _fx + dy * _fy + dz * _fz > SeenCos * (float)Math.Sqrt(d);
            }

            bool dead = item.Brain != null && item.Brain.isDead;
            return new ItemObservation(item.Info.Kind, inUse, close, visible, item.MapPlaced, dead,
                                       _hasHead && d > FarSq);
        }

        // The safety rule: anything holstered, held, seated in, attached, jointed or inserted counts as in use.
        bool InUse(Item item, MarrowEntity entity)
        {
            if (_holstered.Contains(item.EntityId)) return true;

            if (entity._hostEntity != null) return true;
            if (Count(entity._runtimeJoints) > 0) return true;

            if (item.Magazine != null && item.Magazine.isMagazineInserted) return true;

            for (int i = 0; i < item.Hosts.Length; i++)
            {
                InteractableHost host = item.Hosts[i];
                if (host == null) continue;

                if (host.HandCount() > 0) return true;
            }

            return false;
        }

        // Before anything is removed, the player and the item are read once more, and the verdict is
        // asked again: something taken while waiting its turn in the queue is kept.
        void StepRemove(float now)
        {
            Item item = _removals.Dequeue();
            // Queued is cleared first, so a later sweep can queue the item again whatever happens
            // below.
            item.Queued = false;

            try
            {
                if (item.Entity == null || item.Poolee == null || item.Entity.IsDespawned)
                {
                    Forget(item);
                }
                else
                {
                    // Holsters, hands and head are read again, so something picked up while
                    // waiting is kept.
                    ReadPlayer();
                    var observation = Observe(item);

                    if (!_networked &&
                        _idle.Observe(item.Id, observation, _settings, _play) == CleanVerdict.Remove)
                    {
                        // This is read before Forget drops the idle record.
                        float minutes = _idle.IdleSeconds(item.Id, _play) / 60f;

                        Despawn(item);
                        Removed++;
                        _nextRemove = now + RemoveGapSeconds;

                        _removedNames.Add(item.Info.Title);
                        LastAction = $"Removed {item.Info.Title} ({minutes:0} min unused)";

                        Forget(item);
                        // The pool's idle record is given its new counts.
                        _poolIdle.Sync(item.Info.Key, Count(item.Pool._spawned), Count(item.Pool._despawned));
                    }
                }
            }
            catch (Exception ex)
            {
                Fail("remove", ex);
            }

            // Removed names are reported together in one message once the queue has drained.
            if (_removals.Count == 0 && _removedNames.Count > 0) ReportRemoved();
        }

        // The game's own way of giving an item back; the poolee is asked directly if the entity fails.
        static void Despawn(Item item)
        {
            // If the entity throws, the poolee is asked instead; an exception from that reaches
            // the caller.
            try { item.Entity.Despawn(); }
            catch (Exception) { item.Poolee.Despawn(); }
        }

        void Forget(Item item)
        {
            _items.Remove(item.Id);
            _idle.Forget(item.Id);
        }

        void ReportRemoved()
        {
            int n = _removedNames.Count;

            // The same thing named several times should read once, with a count.
            var counts = new Dictionary<string, int>();
            foreach (string name in _removedNames)
                counts[name] = counts.TryGetValue(name, out int c) ? c + 1 : 1;

            var lines = new List<string>();
            foreach (var kv in counts)
            {
                // At most six names are listed, then an ellipsis.
                if (lines.Count == 6) { lines.Add("…"); break; }
                lines.Add(kv.Value > 1 ? $"{kv.Key} ×{kv.Value}" : kv.Key);
            }

            _removedNames.Clear();

            Log.Msg($"Smart Cleaner: removed {n} unused item{(n == 1 ? "" : "s")}: {string.Join(", ", lines)}.");
            Cleaned?.Invoke(n == 1
                ? "Cleaned up 1 unused item (" + lines[0] + ")"
                : $"Cleaned up {n} unused items");
        }

        void StepTrim(float now)
        {
            // The job stays at the front while each call frees one copy. It leaves on the first
            // call that frees none.
            PoolJob job = _trims.Peek();
            bool ok = false;
            bool changed = false;

            try
            {
                // A pool that has started being filled again is finished with here: what is there cannot
                // be told apart from what has just come back out of it.
                changed = Count(job.Pool._spawned) != job.Spawned;
                if (!changed) ok = TrimOne(job.Pool);

                if (ok)
                {
                    job.Done++;
                    Trimmed++;
                    _nextTrim = now + TrimGapSeconds;
                }
            }
            catch (Exception ex)
            {
                Fail("trim", ex);
            }

            if (ok) return;

            _trims.Dequeue();
            job.Info.Queued = false;

            try
            {
                if (!changed)
                    _poolIdle.Sync(job.Info.Key, Count(job.Pool._spawned), Count(job.Pool._despawned));
            }
            catch (Exception ex)
            {
                Fail("trim", ex);
            }

            // A job that freed nothing is dropped quietly.
            if (job.Done == 0) return;

            LastAction = $"Freed {job.Done} spare {job.Info.Title}";
            Log.Msg($"Smart Cleaner: freed {job.Done} spare cop{(job.Done == 1 ? "y" : "ies")} of {job.Info.Title}.");
        }

        // Destroys one spare copy, the last, so that freeing many is spread over several frames.
        internal static bool TrimOne(Pool pool)
        {
            var despawned = pool._despawned;
            int n = Count(despawned);
            if (n == 0) return false;

            Poolee poolee = despawned[n - 1];
            // The copy is taken from the end, so nothing else in the list has to shift.
            despawned.RemoveAt(n - 1);

            // The cast tests for a real null reference, while Unity's == also calls a destroyed
            // object null. A null entry still counts as one trimmed. A destroyed one is taken off
            // _objects but is not destroyed a second time.
            if ((object)poolee == null) return true;

            var objects = pool._objects;
            if (objects != null) objects.Remove(poolee);

            if (poolee != null)
            {
                var go = poolee.gameObject;
                if (go != null) UnityEngine.Object.Destroy(go);
            }

            return true;
        }

        // Unless urgent, an unload waits for its gap and for a calm look around.
        void StepUnload(float now, bool urgent)
        {
            if (!urgent)
            {
                if (now < _nextCalmUnload || !HeadCalm(now)) return;
            }

            PoolJob job = _unloads.Dequeue();
            job.Info.Queued = false;

            try
            {
                bool done = UnloadPool(job.Pool, out float ms, out string note);
                _poolIdle.MarkUnloaded(job.Info.Key);

                if (!done)
                {
                    if (note.Length > 0) Log.Msg($"Smart Cleaner: kept {job.Info.Title} loaded ({note}).");
                    return;
                }

                Unloaded++;
                _nextUnload = now + UrgentUnloadGapSeconds;
                // An unload slower than 8 ms holds the next calm unload back 45 s instead of 4 s.
                // Urgent unloads still wait only 0.25 s.
                _nextCalmUnload = now + (ms > SlowUnloadMs ? SlowUnloadGapSeconds : UnloadGapSeconds);
                _calmSince = float.NaN;
                LastAction = "Unloaded " + job.Info.Title;

                Log.Msg($"Smart Cleaner: unloaded {job.Info.Title} ({ms:0.0} ms). It loads again if it is spawned.");
            }
            catch (Exception ex)
            {
                // Any exception turns unloading off for the session. Pools due an unload are then
                // only marked.
                UnloadWorks = false;
                Fail("unload", ex);
                Log.Warn("Smart Cleaner: unloading assets is off for this session; removing items and spare copies continues.");
            }
        }

        bool HeadCalm(float now)
        {
            Transform head = null;
            try
            {
                Camera cam = Camera.main;
                head = cam != null ? cam.transform : Player.Head;
            }
            catch { }

            // Without a head to read, the view counts as calm.
            if (head == null) return true;

            Vector3 f = head.forward;
            float dt = now - _calmAt;
            float cos = f.x * _cfx + f.y * _cfy + f.z * _cfz;

            _calmAt = now;
            _cfx = f.x; _cfy = f.y; _cfz = f.z;

            // A calm run needs readings no more than 0.25 s apart. A longer gap, or a clock that
            // has not moved, starts the run over.
            if (dt <= 0f || dt > UrgentUnloadGapSeconds)
            {
                _calmSince = float.NaN;
                return false;
            }

            // This is degrees turned per second between two readings. Turning 0.5 degrees in 20 ms
            // is 25 degrees/s, which is too fast to count as calm.
            double speed = Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos))) * (180.0 / Math.PI) / dt;
            if (speed > CalmDegreesPerSecond)
            {
                _calmSince = float.NaN;
                return false;
            }

            if (float.IsNaN(_calmSince)) _calmSince = now;
            // The view is calm only after 0.4 s of slow turning without a break.
            return now - _calmSince >= CalmSeconds;
        }

        // Unloads the pool's asset once nothing of it is out or spare, and the asset is not loading.
        internal static bool UnloadPool(Pool pool, out float ms, out string note)
        {
            ms = 0f;
            note = "";

            if (pool._isTemplateLoading)
            {
                note = "still loading";
                return false;
            }

            if (Count(pool._objects) != 0 || Count(pool._spawned) != 0 || Count(pool._despawned) != 0)
            {
                note = "in use again";
                return false;
            }

            if (!pool._hasTemplateObject) return false;   // nothing there to free

            SpawnableCrate crate = pool._crate;
            MarrowAsset asset = crate != null ? crate.MainAsset : null;
            if (asset == null) return false;
            if (asset.IsLoading)
            {
                note = "still loading";
                return false;
            }

            var watch = Stopwatch.StartNew();
            bool unloaded = asset.UnloadAsset(true);
            if (unloaded)
            {
                // With the asset freed, the pool no longer reports a loaded template, and EndPool
                // then only marks such a pool.
                pool._templateObject = null;
                pool._hasTemplateObject = false;
            }
            else
            {
                note = "nothing to release";
            }

            ms = (float)watch.Elapsed.TotalMilliseconds;
            return unloaded;
        }

        // While paused with memory under pressure from running out of commit, a deep clean is asked for,
        // at most once per gap.
        void MaybeDeepClean(float now, bool paused, MemoryGuard memory)
        {
            // All of these must hold: paused, reclaiming on, memory guard on with a reading, and
            // memory not Ok.
            if (!paused || !Prefs.ReclaimMemory.Value || memory == null || !memory.HasSample) return;
            if (!Prefs.MemoryGuard.Value || memory.Level == MemoryLevel.Ok) return;
            // Only a commit-bound shortage asks for a deep clean, and never within 300 s of the
            // last one.
            if (!memory.CommitBound || now - _lastDeepClean < DeepCleanGapSeconds) return;

            _lastDeepClean = now;
            DeepClean?.Invoke("paused while memory is low");
        }

        // Drops every pending trim and unload, and frees their pools to be queued again.
        void CancelPoolJobs()
        {
            foreach (var job in _trims) job.Info.Queued = false;
            foreach (var job in _unloads) job.Info.Queued = false;

            _trims.Clear();
            _unloads.Clear();
        }

        // What the game names a pool after, read once when the pool is first seen: the crate's title,
        // else the prefab's name.
        static string TitleOf(Pool pool)
        {
            try
            {
                SpawnableCrate crate = pool._crate;
                if (crate != null)
                {
                    string title = crate.Title;
                    if (!string.IsNullOrEmpty(title)) return title;
                }

                string name = pool._prefabName;
                if (!string.IsNullOrEmpty(name)) return name;
            }
            catch { }

            return "item";
        }

        // Fusion is looked up by name, so the mod runs without it; while it has a server, nothing is removed.
        static PropertyInfo _fusionHasServer;
        static bool _fusionMissingFlag;
        static bool _fusionLooked;

        static bool InMultiplayer()
        {
            // The assembly search runs once per session, on the first sweep.
            if (!_fusionLooked)
            {
                _fusionLooked = true;
                try
                {
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (assembly.GetName().Name != "LabFusion") continue;

                        _fusionHasServer = assembly.GetType("LabFusion.Network.NetworkInfo")
                            ?.GetProperty("HasServer", BindingFlags.Public | BindingFlags.Static);

                        if (_fusionHasServer == null)
                            Log.Msg("Smart Cleaner: Fusion found but its session flag was not; item removal stays off while Fusion is installed.");

                        _fusionMissingFlag = _fusionHasServer == null;
                        break;
                    }
                }
                catch { }
            }

            // Fusion installed but its flag not findable: counting on being alone could remove items
            // mid-session, so it is taken as a session.
            if (_fusionMissingFlag) return true;
            if (_fusionHasServer == null) return false;

            // A flag that cannot be read counts as a running session.
            try { return (bool)_fusionHasServer.GetValue(null); }
            catch { return true; }
        }

        #endregion

        #region Help

        // Says how the cleaner sees one item: whether it is tracked, whether it counts as in use, and why.
        internal string Describe(Poolee poolee)
        {
            var info = new PoolInfo { Title = "probe" };
            // A throwaway PoolInfo is used so probing never changes the real pool's
            // classification.
            Item probe = Inspect(poolee, poolee.GetInstanceID(), null, info);

            if (probe == null)
                return $"not tracked (no entity {info.NoEntity}, protected {info.Protected})";

            ReadPlayer();
            var observation = Observe(probe);
            MarrowEntity entity = probe.Entity;

            int attached = 0, onHand = 0;
            foreach (InteractableHost host in probe.Hosts)
            {
                if (host == null) continue;
                if (host.IsAttached) attached++;
                onHand += host.HandCount();
            }

            return $"kind {observation.Kind}, inUse {observation.InUse}, near {observation.Near}, visible {observation.Visible}, dead {observation.Dead}, hosts {probe.Hosts.Length} " +
                   $"(attached {attached}, hands {onHand}), hostEntity {entity._hostEntity != null}, joints {Count(entity._runtimeJoints)}, " +
                   $"culled {entity.IsCulled}, despawned {entity.IsDespawned}, anchor {entity.AnchorBody != null}, head {_hasHead}";
        }

        static int Count<T>(Il2CppSystem.Collections.Generic.List<T> list)
            => list == null ? 0 : list.Count;

        #endregion

        static bool StillOut(Item item)
        {
            try
            {
                // Any exception while reading counts as the item being gone.
                return item.Poolee != null && item.Entity != null && !item.Entity.IsDespawned;
            }
            catch { return false; }
        }

        // How far the item reaches from its anchor: the farthest edge of any enabled collider, read from
        // a limited number of bodies and colliders, and capped.
        static float ReachOf(MarrowEntity entity, Vector3 anchor)
        {
            float reach = 0f;

            try
            {
                var bodies = entity.Bodies;
                int nb = bodies != null ? Math.Min(MaxReachBodies, bodies.Length) : 0;

                // n counts enabled colliders across all bodies, and the walk stops at 48.
                for (int i = 0, n = 0; i < nb && n < MaxReachColliders; i++)
                {
                    MarrowBody body = bodies[i];
                    var cs = body != null ? body.Colliders : null;
                    int nc = cs != null ? cs.Length : 0;

                    for (int k = 0; k < nc && n < MaxReachColliders; k++)
                    {
                        Collider c = cs[k];
                        if (c == null || !c.enabled) continue;
                        n++;

                        Bounds bounds = c.bounds;
                        Vector3 e = bounds.extents;
                        // Colliders with no extent are skipped.
                        if (e.x <= 0f && e.y <= 0f && e.z <= 0f) continue;

                        // A collider centred 1 m from the anchor with extents (0.3, 0.4, 0)
                        // reaches 1 + 0.5 = 1.5 m.
                        float r = (bounds.center - anchor).magnitude + e.magnitude;
                        if (r > reach) reach = r;
                    }
                }
            }
            catch { }

            // No item reaches more than 25 m, whatever its bounds say.
            return Math.Min(MaxReachMeters, reach);
        }

        /// <summary>
        /// This holds, per pool, what the first look found out about its items.
        /// </summary>
        private sealed class PoolInfo
        {
            public long Key;
            public ItemKind Kind;
            public bool Inspected;
            public bool NoEntity;
            public bool Protected;
            public bool Queued;
            public string Title = "?";
        }

        /// <summary>
        /// This is one tracked item, with what Inspect worked out once.
        /// </summary>
        private sealed class Item
        {
            public int Id;
            public int EntityId;
            public PoolInfo Info;
            public Pool Pool;
            public Poolee Poolee;
            public MarrowEntity Entity;
            public Transform Anchor;
            public Magazine Magazine;
            public AIBrain Brain;
            public InteractableHost[] Hosts;
            public float Reach;
            public bool MapPlaced;
            public bool Queued;
        }

        /// <summary>
        /// This is a trim or unload waiting its turn; Done counts the copies freed.
        /// </summary>
        private sealed class PoolJob
        {
            public Pool Pool;
            public PoolInfo Info;
            public int Spawned;
            public int Done;
        }
    }
}
