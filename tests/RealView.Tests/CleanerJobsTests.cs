/*
 * Plays the Smart Cleaner inside a HostSession through its text commands ("spawn", "turn", "wait",
 * "set", "press", "load", "show") and checks which items it removes, when, and what it prints.
 * Started opens the cleaner page at a 10-minute limit and waits for the first level scan.
 * PlayUntil runs the cleaner's play clock faster through its test knobs, and Until steps host
 * frames against a wall-clock deadline. The other helpers read pools and spawned objects straight
 * from AssetSpawner's pool list. Each test owns its session through `using`.
 */
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using Xunit;

namespace RealView.Tests;

// The Smart Cleaner's rules played at the host's prompt. Its limits are minutes of play even at the
// shortest setting (10 min), so the tests run the cleaner's own play clock faster with its test knobs
// (TestTimeScale, TestAlwaysPresent, as SelfTest does); everything else runs at real pace.
[Collection("host")]
public sealed class CleanerJobsTests
{
    [Fact]
    public void TheLevelsOwnItemsAreMapItems_KeptUnlessIncludeMapItemsIsOn()
    {
        using var s = Started();
        var cleaner = s.Engine.Cleaner;
        // Three of the level's items come from its spawners and count as map items.
        Assert.Contains("level scanned, 3 items in 4 pools belong to the map (3 from its spawners)", s.Output);
        Assert.Equal(3, cleaner.MapItems);
        Assert.Contains("Watching 3 items · 4 pools", s.Run("wait 0.6", "show"));

        s.Run("turn 180");
        // Turning away puts the map items out of view. Eleven minutes of play at 600x then passes
        // the 10-minute limit, yet none is removed while Include Map Items is off.
        PlayUntil(s, cleaner.PlayMinutes + 11f, 600f);
        s.Run("wait 2.5");
        Assert.Equal(0, cleaner.Removed);
        Assert.Equal(3, MapItems().Count());
        Assert.All(MapItems(), go => Assert.True(IsOut(go)));

        s.Run("set Include Map Items on");
        // Switching the option on is enough: all three map items go within 8 s of real frames,
        // with no further play time.
        Until(s, () => cleaner.Removed == 3, 8);
        Assert.All(MapItems(), go => Assert.False(IsOut(go)));
        Assert.Contains("Smart Cleaner: removed 3 unused items", s.Output);
    }

    [Fact]
    public void AnUnusedItemOutOfViewAndReachGoesAfterItsLimit_WhatIsSeenNearHeldOrHolsteredStays()
    {
        using var s = Started();
        var cleaner = s.Engine.Cleaner;
        // The number after the item title is taken as distance here, which is why "Barrel 45" is
        // the far one (over 40 m).
        s.Run("spawn Pistol Magazine 5");
        var magazine = Last("Pistol Magazine");
        s.Run("spawn Null Body 5");
        var npc = Last("Null Body");
        // Marking the brain dead turns the Null Body into a dead NPC, which falls under the
        // quarter limit.
        npc.GetComponent<AIBrain>().isDead = true;
        s.Run("spawn Barrel 45");
        var far = Last("Barrel");
        s.Run("spawn Barrel 5");
        var barrel = Last("Barrel");
        Assert.Contains("Holding Pistol", s.Run("spawn Pistol 5", "hold right Pistol"));
        var held = Last("Pistol");
        Assert.Contains("is in the Holster Left", s.Run("spawn Pistol 5", "holster Pistol"));
        var holstered = Last("Pistol");
        // After turning 180, "Barrel 8" lies in view and a Barrel spawned with no distance lies
        // within reach. These two, with the held and the holstered pistols, are the four that must
        // stay.
        s.Run("turn 180", "spawn Barrel 8");
        var inView = Last("Barrel");
        s.Run("spawn Barrel");
        var inReach = Last("Barrel");
        s.Run("wait 2.5");

        // Play time since the items were first seen at which each went.
        float start = cleaner.PlayMinutes * 60f;
        // Note records, for each watched item, the play time since `start` at which it is first
        // seen despawned. An item is recorded only once, so a later frame never moves its time.
        var gone = new Dictionary<GameObject, float>();
        var watched = new[] { magazine, npc, far, barrel, inView, inReach, held, holstered };
        void Note()
        {
            foreach (var go in watched)
                if (!IsOut(go) && !gone.ContainsKey(go)) gone[go] = cleaner.PlayMinutes * 60f - start;
        }
        // The first stretch stops at 290 s, past the quarter limit (150 s) and under the half one
        // (300 s). The second runs to 620 s, past the full 600 s, and the last waits for the near
        // barrel to go.
        PlayUntil(s, (start + 290f) / 60f, 60f, Note);
        PlayUntil(s, (start + 620f) / 60f, 100f, Note);
        Until(s, () => !IsOut(barrel), 8, Note);

        // Limits at 10 min: 600 s; far (over 40 m) half of it; a magazine and a dead NPC a quarter.
        Assert.InRange(gone[magazine], 145f, 299f);
        Assert.InRange(gone[npc], 145f, 299f);
        Assert.InRange(gone[far], 295f, 599f);
        Assert.InRange(gone[barrel], 595f, 700f);
        Assert.All(new[] { inView, inReach, held, holstered }, go => Assert.True(IsOut(go)));
        // Only the magazine, the NPC, the far barrel and the near barrel were removed.
        Assert.Equal(4, cleaner.Removed);
        Assert.Matches(@"\[Notification\] RealView: Cleaned up \d unused item", s.Output);

        // Turning off Only When Not Looking lets the in-view barrel go as the fifth removal.
        // Reach, hand and holster still protect the rest, and the map items stay because Include
        // Map Items is off.
        s.Run("set Only When Not Looking off");
        Until(s, () => !IsOut(inView), 8);
        s.Run("wait 1.2");
        Assert.All(new[] { inReach, held, holstered }, go => Assert.True(IsOut(go)));
        Assert.All(MapItems(), go => Assert.True(IsOut(go)));
        Assert.Equal(5, cleaner.Removed);
    }

    [Fact]
    public void SpareCopiesOfAnIdlePoolAreFreedAFewFramesApart_ItsAssetUnloaded_AndItSpawnsAgain()
    {
        using var s = Started();
        var cleaner = s.Engine.Cleaner;
        var pool = PoolOf("Null Body");
        // Three Null Bodies go out of view while Free Their Memory is off. After removal, their
        // copies stay despawned in the pool, nothing is trimmed or unloaded, and the template
        // object is kept.
        s.Run("spawn Null Body 5", "spawn Null Body 5", "spawn Null Body 5", "turn 180", "wait 2.5", "set Free Their Memory off");
        PlayUntil(s, cleaner.PlayMinutes + 11f, 600f);
        Until(s, () => cleaner.Removed == 3, 8);
        s.Run("wait 2.5");
        Assert.Equal(3, pool._despawned.Count);
        Assert.Equal((0, 0), (cleaner.Trimmed, cleaner.Unloaded));
        Assert.True(pool._hasTemplateObject);

        s.Run("set Free Their Memory on");
        // How many spare copies went in each frame that freed any.
        var perFrame = new List<int>();
        // Each frame adds the increase in Trimmed since the frames counted so far. The expected
        // {1, 1, 1} means the three spare copies were freed in three separate frames before the
        // asset was unloaded.
        Until(s, () => cleaner.Unloaded == 1, 12, () =>
        {
            int step = cleaner.Trimmed - perFrame.Sum();
            if (step > 0) perFrame.Add(step);
        });
        Assert.Equal(new[] { 1, 1, 1 }, perFrame);
        // Once unloaded, the pool holds no objects in any list and has no template.
        Assert.Equal(0, pool._objects.Count + pool._despawned.Count + pool._spawned.Count);
        Assert.False(pool._hasTemplateObject);
        Assert.Null(pool._templateObject);
        Assert.Contains("Smart Cleaner: freed 3 spare copies of Null Body.", s.Output);
        Assert.Contains("Smart Cleaner: unloaded Null Body", s.Output);

        // Spawning again brings the template back and gives one spawned copy.
        Assert.Contains("[Game] Spawned Null Body", s.Run("spawn Null Body"));
        Assert.True(pool._hasTemplateObject && pool._templateObject != null);
        Assert.Equal(1, pool._spawned.Count);
    }

    [Fact]
    public void CleanNowReachesTheShorterTime_TheRowsAndNotificationSaySo_ALevelLoadStartsAfresh()
    {
        using var s = Started();
        var cleaner = s.Engine.Cleaner;
        s.Run("spawn Barrel 5", "turn 180", "wait 2.5");
        var barrel = Last("Barrel");
        // Three minutes of play at 120x leave the barrel unused for longer than the 2.5 minutes
        // Clean Now offers at the 10-minute setting, while still under the 10-minute limit.
        PlayUntil(s, cleaner.PlayMinutes + 3f, 120f);
        s.Run("wait 2.5");
        Assert.True(IsOut(barrel));

        Assert.Contains("Clean Now (unused 2.5+ min)", s.Run("show"));
        Assert.Contains("Cleaning what you have not used for 2.5 min", s.Run("press Clean Now"));
        Until(s, () => cleaner.Removed == 1, 8);
        Assert.False(IsOut(barrel));
        Assert.Contains("Smart Cleaner: removed 1 unused item: Barrel.", s.Output);
        string rows = s.Run("wait 0.5", "show");
        // After the barrel is removed, the watched count is back to the three map items.
        Assert.Contains("Watching 3 items · 4 pools", rows);
        Assert.Contains("Removed 1 · spares 0 · unloaded 0", rows);
        Assert.Matches(@"Removed Barrel \(\d min unused\)", rows);

        // Loading Range empties the watched items and pools right away. A second level scan,
        // within 12 s, finds the same three map items.
        s.Run("load Range", "wait 0.3");
        Assert.Equal((0, 0), (cleaner.Watching, cleaner.PoolCount));
        Assert.Contains("Waiting for a level", s.Run("wait 0.6", "show"));
        Until(s, () => cleaner.LevelScans == 2, 12);
        Assert.Contains("Watching 3 items · 4 pools", s.Run("wait 0.6", "show"));
        Assert.Equal(3, cleaner.MapItems);
    }

    // The host started, the Smart Cleaner page open with Unused For at its shortest, and the first
    // level's settle time (5 s after the load) waited out until its scan.
    private static HostSession Started()
    {
        // Waiting for LevelScans == 1 ensures the tests start after the first level's scan.
        var s = new HostSession();
        s.Run("open RealView/Smart Cleaner", "set Unused For (minutes) 10");
        Until(s, () => s.Engine.Cleaner.LevelScans == 1, 8);
        return s;
    }

    private static void Until(HostSession s, Func<bool> done, double seconds, Action? eachFrame = null)
    {
        // The deadline is wall-clock time, so the number of frames a wait gets depends on how fast
        // the host runs them. eachFrame runs after each frame, and the closing assert fails the
        // test if the condition never held.
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until)
        {
            s.Host.Frame();
            eachFrame?.Invoke();
        }
        Assert.True(done(), "not reached in time");
    }

    // Runs the cleaner's play clock `scale` times faster, the player counted present, up to `minutes`.
    private static void PlayUntil(HostSession s, float minutes, float scale, Action? eachFrame = null)
    {
        // TestTimeScale goes back to 1 afterwards, but TestAlwaysPresent stays true for the rest
        // of the session.
        var cleaner = s.Engine.Cleaner;
        cleaner.TestAlwaysPresent = true;
        cleaner.TestTimeScale = scale;
        Until(s, () => cleaner.PlayMinutes >= minutes, 20, eachFrame);
        cleaner.TestTimeScale = 1f;
    }

    /// <summary>
    /// First throws if no pool has a crate with that title.
    /// </summary>
    private static Pool PoolOf(string title) => AssetSpawner._instance._poolList.First(p => p._crate.Title == title);

    private static GameObject Last(string title)
    {
        // The last entry of the pool's spawned list is taken as the item the command just spawned.
        var spawned = PoolOf(title)._spawned;
        return spawned[spawned.Count - 1].gameObject;
    }

    /// <summary>
    /// Map items are pooled objects within 0.1 m (squared distance under 0.01) of a CrateSpawner's
    /// position. An object near two spawners would be listed twice.
    /// </summary>
    private static IEnumerable<GameObject> MapItems()
        => UnityEngine.Object.FindObjectsOfType<Il2CppSLZ.Marrow.Warehouse.CrateSpawner>()
            .Select(spawner => spawner.transform.position)
            .SelectMany(at => AssetSpawner._instance._poolList.SelectMany(p => p._objects)
                .Where(p => p != null && (p.transform.position - at).sqrMagnitude < 0.01f)
                .Select(p => p.gameObject));

    /// <summary>
    /// An object counts as out when it exists and its MarrowEntity is not despawned. A null object
    /// counts as not out.
    /// </summary>
    private static bool IsOut(GameObject go) => go != null && !go.GetComponent<MarrowEntity>().IsDespawned;
}
