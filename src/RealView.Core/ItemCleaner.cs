namespace RealView.Core;

/// What the cleaner sees of an item.
public readonly struct ItemObservation
{
    public readonly ItemKind Kind;
    public readonly bool InUse;
    public readonly bool Near;
    public readonly bool Visible;
    public readonly bool MapPlaced;
    public readonly bool Dead;
    public readonly bool Far;

    public ItemObservation(ItemKind kind, bool inUse, bool near, bool visible, bool mapPlaced, bool dead, bool far = false)
    {
        Kind = kind;
        InUse = inUse;
        Near = near;
        Visible = visible;
        MapPlaced = mapPlaced;
        Dead = dead;
        Far = far;
    }

    /// Commonly left behind in quantity; clears sooner than other items.
    public bool Junk => Kind == ItemKind.Magazine || (Kind == ItemKind.Npc && Dead);
}

/// The knobs, kept off the tracker so the tracker stays a pure function.
public sealed class CleanerSettings
{
    public const float MinMinutes = 5f;
    public const float MaxMinutes = 120f;

    /// Hard floors. No setting or factor brings the limit below these.
    private const float FloorSeconds = 120f;
    private const float JunkFloorSeconds = 60f;

    public float IdleMinutes = 20f;
    public bool OnlyWhenUnseen = true;
    public bool CleanMapItems;
    public bool FarSooner = true;
    public MemoryLevel Pressure;

    /// Memory pressure and distance shorten the limit: far items get half.
    /// Junk gets a quarter. The floors still hold.
    public float LimitSeconds(bool junk, bool far = false)
    {
        // IdleMinutes is clamped to 5..120, then scaled. For example, 20 min, Low pressure and far
        // give 1200 × 0.5 × 0.5 = 300 s, or 75 s for junk. Critical, far junk gives 37.5 s, raised
        // to the 60 s floor.
        var limit = Math.Max(MinMinutes, Math.Min(MaxMinutes, IdleMinutes)) * 60f * PressureFactor;
        if (far && FarSooner)
        {
            limit *= 0.5f;
        }
        if (!junk)
        {
            return Math.Max(FloorSeconds, limit);
        }
        return Math.Max(JunkFloorSeconds, limit * 0.25f);
    }

    public float PressureFactor => Pressure switch
    {
        MemoryLevel.Critical => 0.25f,
        MemoryLevel.Low => 0.5f,
        _ => 1f,
    };

    /// Pools use the limit of a near, non-junk item.
    public float PoolLimitSeconds() => LimitSeconds(junk: false);
}

/// Tells an item that has stopped being used apart from one that is.
/// Pure: identities and timestamps in, verdicts out, no Unity.
public sealed class IdleTracker
{
    private readonly Dictionary<int, float> _lastUsed = new();

    public int Count => _lastUsed.Count;

    public CleanVerdict Observe(int id, in ItemObservation o, CleanerSettings settings, float now)
    {
        // A first sighting only starts the clock, so an item is never removed on its first
        // observation.
        if (!_lastUsed.TryGetValue(id, out var last))
        {
            _lastUsed[id] = now;
            return CleanVerdict.Keep;
        }

        // Use or nearness resets the clock even for map-placed items.
        if (o.InUse || o.Near)
        {
            _lastUsed[id] = now;
            return CleanVerdict.Keep;
        }
        // The clock is not reset here, so enabling CleanMapItems later counts idle time from the
        // last use.
        if (o.MapPlaced && !settings.CleanMapItems)
        {
            return CleanVerdict.Keep;
        }
        if (now - last < settings.LimitSeconds(o.Junk, o.Far))
        {
            return CleanVerdict.Keep;
        }
        // Checked last: a visible item past its limit keeps its old clock and can be removed as
        // soon as it is out of view.
        if (settings.OnlyWhenUnseen && o.Visible)
        {
            return CleanVerdict.Keep;
        }
        return CleanVerdict.Remove;
    }

    public float IdleSeconds(int id, float now)
    {
        return _lastUsed.TryGetValue(id, out var last) ? Math.Max(0, now - last) : 0f;
    }

    /// Marks an item as used at the given time.
    public void Touch(int id, float now)
    {
        _lastUsed[id] = now;
    }

    public void Forget(int id) => _lastUsed.Remove(id);

    public void Clear() => _lastUsed.Clear();

    /// Drops records the caller no longer sees alive, returning how many.
    public int KeepOnly(HashSet<int> alive)
    {
        // Keys are gathered first because removing from a Dictionary while enumerating it throws.
        var stale = new List<int>();
        foreach (var id in _lastUsed.Keys)
        {
            if (!alive.Contains(id))
            {
                stale.Add(id);
            }
        }
        foreach (var id in stale)
        {
            _lastUsed.Remove(id);
        }
        return stale.Count;
    }
}

/// Tells a spawner's idle spares from a pool that is still in use.
public sealed class PoolTracker
{
    private readonly Dictionary<long, State> _pools = new();

    public int Count => _pools.Count;

    public PoolAction Observe(long pool, int spawned, int spare, CleanerSettings settings, float now)
    {
        if (!_pools.TryGetValue(pool, out var s))
        {
            _pools[pool] = new State { Spawned = spawned, Spare = spare, LastActivity = now };
            return PoolAction.None;
        }

        // Any change in counts is activity. It also clears Unloaded so a reused pool can be
        // unloaded again.
        if (spawned != s.Spawned || spare != s.Spare)
        {
            s.Spawned = spawned;
            s.Spare = spare;
            s.LastActivity = now;
            s.Unloaded = false;
            // State is a struct, so the changed copy must be written back.
            _pools[pool] = s;
            return PoolAction.None;
        }

        if (now - s.LastActivity < settings.PoolLimitSeconds())
        {
            return PoolAction.None;
        }
        // Trim comes before unload. Sync does not touch LastActivity, so a caller's own trim is
        // not counted as activity.
        if (spare > 0)
        {
            return PoolAction.Trim;
        }
        // Returned on each observation until MarkUnloaded is called.
        if (spawned == 0 && !s.Unloaded)
        {
            return PoolAction.Unload;
        }
        return PoolAction.None;
    }

    /// Records what the caller has counted after acting, so the next window is
    /// judged against its own work rather than flagging it.
    public void Sync(long pool, int spawned, int spare)
    {
        if (!_pools.TryGetValue(pool, out var s))
        {
            return;
        }
        s.Spawned = spawned;
        s.Spare = spare;
        _pools[pool] = s;
    }

    public void MarkUnloaded(long pool)
    {
        if (!_pools.TryGetValue(pool, out var s))
        {
            return;
        }
        s.Unloaded = true;
        _pools[pool] = s;
    }

    public void Clear() => _pools.Clear();

    public int KeepOnly(HashSet<long> alive)
    {
        var stale = new List<long>();
        foreach (var key in _pools.Keys)
        {
            if (!alive.Contains(key))
            {
                stale.Add(key);
            }
        }
        foreach (var key in stale)
        {
            _pools.Remove(key);
        }
        return stale.Count;
    }

    private struct State
    {
        public int Spawned;
        public int Spare;
        public float LastActivity;
        public bool Unloaded;
    }
}
