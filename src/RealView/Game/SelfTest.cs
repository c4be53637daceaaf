/*
 * Runs an optional in-game self-test of the mod and writes PASS and FAIL lines to a result file in
 * the user data folder. Begin reads key=value pairs from a config file, empties the result file
 * and starts Run as a MelonLoader coroutine. After a boot delay, Run re-yields each section chosen
 * by the config keys: level load, realism settings, graphics cost probe, screenshots, pool
 * mechanics, the live cleaner and a second level. Each section is an IEnumerable of frame yields,
 * so all its work happens on the main thread a frame at a time. The sections share the static
 * Config, the pass and fail counters and the result path, and most save the preferences or
 * pipeline values they change and write them back near their end. Run writes the totals last and
 * can quit the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BoneLib;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using RealView.Core;
using RealView.Native;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using MelonLoader;
using MelonLoader.Utils;
using Application = UnityEngine.Application;
using Screen = UnityEngine.Screen;
using Time = UnityEngine.Time;

namespace RealView.Game;

// In-game check of the mod's features. Armed by a file in the user data folder:
//   UserData/RealView/selftest.txt   key=value, one per line
//
// Keys: boot=15, level, leveltimeout=180, realism=true, gfx=true, shots=true,
// mechanics=true, live=true, crate, npc, unloadwait=120, level2,
// smoothing=smooth|max, aoprobe=true, restoreprobe=true,
// gfxscale=2.0, gfxmsaa=8, gfxrounds=3, shotwait=6, fsr=true,
// fsrsharpness=0.92, sharpen=true, quit=true.
internal static class SelfTest
{
    /// <summary>
    /// Filled once by Begin and only read afterwards. Keys match without regard to case, and a key
    /// that appears twice keeps its last value because Begin assigns through the indexer.
    /// </summary>
    static readonly Dictionary<string, string> Config =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Crate barcode IDs handed to the spawner and matched against a pool's crate barcode in
    /// FindPool. Gun is the default item for Mechanics and the item placed in view in Live, Prop is
    /// the one placed behind the player, and Npc is the fallback when no npc key is set.
    /// </summary>
    const string Gun = "c1534c5a-fcfc-4f43-8fb0-d29531393131";
    const string Prop = "c1534c5a-6441-40aa-a070-909542617365";
    const string Npc = "c1534c5a-3fd8-4d50-9eaf-0695466f7264";

    /// <summary>
    /// Null until Begin finds the config file. A call to Out before that only reaches the log,
    /// because the append throws on the null path and the empty catch swallows it.
    /// </summary>
    static string _out;
    /// <summary>
    /// Changed only by Check and reported once in the RESULT line at the end of Run, so every
    /// section's checks add to the same two totals.
    /// </summary>
    static int _passed, _failed;

    /// <summary>
    /// Set once Begin has found the config file, and never cleared in this class.
    /// </summary>
    public static bool Active { get; private set; }

    /// <summary>
    /// Does nothing unless the config file exists. Config has to be filled before the coroutine
    /// starts, because Run reads its keys from the first frame on.
    /// </summary>
    public static void Begin(Engine engine)
    {
        var dir = Path.Combine(MelonEnvironment.UserDataDirectory, "RealView");
        var file = Path.Combine(dir, "selftest.txt");
        // No file means no test, no result file and Active left false.
        if (!File.Exists(file)) return;
        foreach (var line in File.ReadAllLines(file))
        {
            // A line with no '=' or with '=' first (an empty key) is skipped. "a=b=c" gives key
            // "a" and value "b=c", since only the first '=' splits the line.
            var cut = line.IndexOf('=');
            if (cut > 0) Config[line.Substring(0, cut).Trim()] = line.Substring(cut + 1).Trim();
        }
        _out = Path.Combine(dir, "selftest-result.txt");
        // Truncates the result file so lines from an earlier run don't mix with this one. Out
        // appends to it from here on.
        File.WriteAllText(_out, "");
        Active = true;
        Out("self-test armed");
        MelonCoroutines.Start(Run(engine));
    }

    /// <summary>
    /// A missing key and a key with an empty value both give the fallback, so "level=" counts as
    /// unset.
    /// </summary>
    static string Get(string key, string fallback) =>
        Config.TryGetValue(key, out var v) && v.Length > 0 ? v : fallback;

    /// <summary>
    /// Compares with "true" ordinally and case-sensitively. "mechanics=True" turns the section off
    /// even though its fallback is on: Get returns "True", which is not "true".
    /// </summary>
    static bool On(string key, bool fallback) => Get(key, fallback ? "true" : "false") == "true";

    /// <summary>
    /// Every message goes to the mod log with a prefix and to the result file with a local time
    /// stamp to the millisecond.
    /// </summary>
    static void Out(string text)
    {
        Log.Msg("[SelfTest] " + text);
        // A failed write to the result file is ignored, so logging never interrupts the test.
        try { File.AppendAllText(_out, DateTime.Now.ToString("HH:mm:ss.fff") + " " + text + Environment.NewLine); }
        catch { }
    }

    /// <summary>
    /// The only place the counters change. The detail text is appended after " :: " only when it is
    /// non-empty.
    /// </summary>
    static void Check(string what, bool ok, string detail = "")
    {
        if (ok) _passed++; else _failed++;
        Out((ok ? "PASS " : "FAIL ") + what + (detail.Length > 0 ? " :: " + detail : ""));
    }

    /// <summary>
    /// Turns an exception into a FAIL that names the exception type and message. A step that
    /// succeeds records nothing, so Step alone never adds a PASS.
    /// </summary>
    static void Step(string what, Action action)
    {
        try { action(); }
        catch (Exception e) { Check(what, false, e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>
    /// Sections run in a fixed order, and each later section sees the level and settings that the
    /// earlier ones leave behind. Most sections are skipped while a level is still loading.
    /// </summary>
    static IEnumerator Run(Engine engine)
    {
        // Boot delay in seconds on the mod's clock, 15 by default. float.Parse throws on a value
        // that isn't a number, and that would end the coroutine before any section runs.
        float until = Clock.Now + float.Parse(Get("boot", "15"));
        while (Clock.Now < until) yield return null;
        Step("graphics", DumpGraphics);

        string level = Get("level", "");
        // Only asks for a load when none is already in progress, so the two wait loops below see a
        // load that this call started.
        if (level.Length > 0 && !engine.Smooth.Loading)
        {
            Out("asking the game to load " + level);
            Step("load level", () => SceneStreamer.Load(new Barcode(level), null));
            // The first wait gives the game up to 15 s to show the loading state. The second waits
            // for that state to clear, up to leveltimeout seconds.
            until = Clock.Now + 15f;
            while (!engine.Smooth.Loading && Clock.Now < until) yield return null;
            // With the default of 180, a load still running after three minutes leaves Loading
            // true and fails the check below.
            until = Clock.Now + float.Parse(Get("leveltimeout", "180"));
            while (engine.Smooth.Loading && Clock.Now < until) yield return null;
            Check("level loaded", !engine.Smooth.Loading);
            // A further 10 s lets the new level settle before its graphics and spawner are logged.
            until = Clock.Now + 10f;
            while (Clock.Now < until) yield return null;
            Step("graphics in level", DumpGraphics);
            Step("spawner in level", DumpSpawner);
        }

        // realism, gfx and shots default to off; mechanics and live default to on.
        if (On("realism", false) && !engine.Smooth.Loading)
        {
            foreach (var part in RealismTest(engine)) yield return part;
        }

        if (On("gfx", false) && !engine.Smooth.Loading)
        {
            foreach (var part in GfxProbe(engine, "L1")) yield return part;
        }
        // Unlike the sections around it, shots does not wait for the loading state to clear.
        if (On("shots", false))
        {
            foreach (var part in Shots(engine)) yield return part;
        }

        // Mechanics and Live spawn items next to the player, so they expect a level to be present.
        if (On("mechanics", true))
        {
            foreach (var part in Mechanics(engine)) yield return part;
        }
        if (On("live", true) && !engine.Smooth.Loading)
        {
            foreach (var part in Live(engine)) yield return part;
        }
        if (Get("level2", "").Length > 0 && !engine.Smooth.Loading)
        {
            // The realism extras should stay on while the game changes levels, with nothing
            // put there again between them.
            bool carry = On("realism", false);
            // Item1 to Item7 hold Mode, SharpShadows, FarShadows, AmbientShadows, AmbientStrength,
            // ExtraReflections and SmartBudget in that order, the same layout that RealismTest
            // uses for its restore tuple. When carry is false the tuple stays default and is never
            // read.
            var kept = carry
                ? (RealView.Settings.Prefs.Mode.Value, RealView.Settings.Prefs.SharpShadows.Value,
                   RealView.Settings.Prefs.FarShadows.Value, RealView.Settings.Prefs.AmbientShadows.Value,
                   RealView.Settings.Prefs.AmbientStrength.Value, RealView.Settings.Prefs.ExtraReflections.Value,
                   RealView.Settings.Prefs.SmartBudget.Value)
                : default;
            if (carry)
            {
                // A known set of extras: Performance with Sharp and Far Shadows, Lite ambient
                // shadows and reflections, strength 1 and no budget. With this set, RealismTest
                // expects a 4096 map reaching 50 m and an ambient strength of 1.2.
                RealView.Settings.Prefs.Mode.Value = RealView.Core.QualityMode.Performance;
                RealView.Settings.Prefs.SharpShadows.Value = true;
                RealView.Settings.Prefs.FarShadows.Value = true;
                RealView.Settings.Prefs.AmbientShadows.Value = Extra.Lite;
                RealView.Settings.Prefs.AmbientStrength.Value = 1f;
                RealView.Settings.Prefs.ExtraReflections.Value = Extra.Lite;
                RealView.Settings.Prefs.SmartBudget.Value = false;
                // Applies the chosen prefs. The 30 frames after it let the pipeline take them
                // before the state is logged.
                Step("extras before the level change", () => engine.ApplyGraphicsMode(false));
                for (int i = 0; i < 30; i++) yield return null;
                Out("realism: before the level change: " + ExtrasState());
            }
            // NextLevel loads level2 and checks the loading screen, the cleaner and the optional
            // smoothing.
            foreach (var part in NextLevel(engine, Get("level2", ""))) yield return part;
            // Taken right after the load, before the 8 s settle, so a load that timed out skips
            // the carry check below.
            bool arrived = !engine.Smooth.Loading;
            if (carry)
            {
                // Eight seconds let the new level build its pipeline and volumes before the extras
                // are read.
                float settle = Clock.Now + 8f;
                while (Clock.Now < settle) yield return null;
                string state = "";
                Step("extras after the level change", () => state = ExtrasState());
                // ExtrasState starts with the shadow map size and distance, the SSR flag, the AO
                // flag and the strength, so this prefix asserts the 4096 map at 50 m, SSR on, AO
                // on and a strength of 1.20, the 1.2 that Lite gives at strength 1.
                if (arrived) Check("realism: every extra is still on in the next level",
                    state.StartsWith("shadow 4096/50 ssr True ao True strength 1.20", StringComparison.Ordinal),
                    state + " :: " + engine.Graphics.Describe());
                // Put the player's own settings back for the gfx probe after it.
                RealView.Settings.Prefs.SharpShadows.Value = kept.Item2;
                // The seven values go back in any order because nothing is applied until the
                // single ApplyGraphicsMode call below.
                RealView.Settings.Prefs.FarShadows.Value = kept.Item3;
                RealView.Settings.Prefs.AmbientShadows.Value = kept.Item4;
                RealView.Settings.Prefs.AmbientStrength.Value = kept.Item5;
                RealView.Settings.Prefs.ExtraReflections.Value = kept.Item6;
                RealView.Settings.Prefs.SmartBudget.Value = kept.Item7;
                // Mode goes back last, just before the one apply that picks up all seven values.
                RealView.Settings.Prefs.Mode.Value = kept.Item1;
                Step("settings back", () => engine.ApplyGraphicsMode(false));
                for (int i = 0; i < 30; i++) yield return null;
                Out("realism: back on the player's settings in the next level: " + ExtrasState());
            }
            // The second cost probe runs on the new level and tags its lines and screenshots L2.
            if (On("gfx", false) && !engine.Smooth.Loading)
            {
                float settle = Clock.Now + 8f;
                while (Clock.Now < settle) yield return null;
                foreach (var part in GfxProbe(engine, "L2")) yield return part;
            }
        }

        // Written even when a section has ended early, since the sections only stop their own
        // enumeration.
        Out($"RESULT passed {_passed}, failed {_failed}");
        if (On("quit", false))
        {
            Out("quitting");
            Application.Quit();
        }
    }

    static IEnumerable Mechanics(Engine engine)
    {
        // Two copies of one item are spawned beside the player and despawned.
        // Their spare copies are trimmed, the assets unloaded, and the item has
        // to spawn again afterwards looking the same as before.
        string crate = Get("crate", Gun);
        // Origin falls back to the world origin and world forward when no head is found, so items
        // still spawn, just away from the player.
        Vector3 origin = Origin(out var forward);
        var spnA = new Spawned();
        var spnB = new Spawned();
        // The copies are 2 m and 2.5 m ahead and 1 m up. Each Spawn finishes, by finding its copy
        // or timing out, before the next one starts, so they don't claim each other's instance.
        foreach (var part in Spawn(crate, origin + forward * 2f + Vector3.up, spnA)) yield return part;
        foreach (var part in Spawn(crate, origin + forward * 2.5f + Vector3.up, spnB)) yield return part;
        var a = spnA.Go;
        var b = spnB.Go;
        // Without both copies every later count is meaningless, so the section stops here.
        Check("two copies spawned", a != null && b != null);
        if (a == null || b == null) yield break;
        // A few frames let the spawned copies register with their pool before it is read.
        for (int i = 0; i < 5; i++) yield return null;

        Pool pool = null;
        // FindPool matches the crate barcode against the spawner's pool list.
        Step("find pool", () => pool = FindPool(crate));
        Check("pool found", pool != null);
        if (pool == null) yield break;
        // Expects exactly two out and none spare. Any copy of this crate that was already out or
        // parked before the test makes this check fail.
        Check("pool counts after spawn", Count(pool._spawned) == 2 && Count(pool._despawned) == 0, PoolState(pool));
        // The visuals string taken here is the reference that the copy spawned after the unload is
        // compared with.
        Step("describe", () => Out("the cleaner sees: " + engine.Cleaner.Describe(a.GetComponent<Poolee>())));
        string visualsBefore = "";
        Step("visuals", () => visualsBefore = Visuals(a));
        Out("visuals of the first copy: " + visualsBefore);
        // How much the game's own process is using, before and after.
        Win32.TryGetProcessMemory(out long privateBefore, out _);

        // Despawn goes through the MarrowEntity on the object or in its children. If none is
        // found, Step records the exception as a FAIL.
        Step("despawn A", () => EntityOf(a).Despawn());
        Step("despawn B", () => EntityOf(b).Despawn());
        for (int i = 0; i < 5; i++) yield return null;
        // After five frames both copies should have moved from the spawned list to the despawned
        // list.
        Check("despawned copies went back to the pool", Count(pool._spawned) == 0 && Count(pool._despawned) == 2, PoolState(pool));

        // Two spare copies to trim, and nothing left for the third try.
        bool t1 = false, t2 = false, t3 = true;
        // One frame passes between trims so each destroyed copy is gone from the lists before the
        // next call looks at them.
        Step("trim 1", () => t1 = Cleaner.TrimOne(pool));
        yield return null;
        Step("trim 2", () => t2 = Cleaner.TrimOne(pool));
        yield return null;
        Step("trim 3", () => t3 = Cleaner.TrimOne(pool));
        for (int i = 0; i < 5; i++) yield return null;
        // a and b compare as null once Unity has destroyed them, which proves the trims destroyed
        // the two copies taken in this test. t3 starts true, so an exception in the third trim
        // also fails the check.
        Check("spare copies destroyed", t1 && t2 && !t3 && Count(pool._objects) == 0 && Count(pool._despawned) == 0
            && a == null && b == null, $"{t1} {t2} {t3} {PoolState(pool)}");

        float ms = 0f;
        string note = "";
        bool released = false;
        // UnloadPool reports through ms and note, which only appear in the check detail.
        Step("unload", () => released = Cleaner.UnloadPool(pool, out ms, out note));
        // A pool with no template object left is the sign that its assets were released.
        Check("assets unloaded", released && !pool._hasTemplateObject, $"{ms:0.00} ms, note '{note}', {PoolState(pool)}");
        // Three seconds let the release take effect before the process memory is read again.
        float freeUntil = Clock.Now + 3f;
        while (Clock.Now < freeUntil) yield return null;
        Win32.TryGetProcessMemory(out long privateAfter, out _);
        Out($"game memory {privateBefore} MB -> {privateAfter} MB ({privateBefore - privateAfter} MB given back)");
        var spnAgain = new Spawned();
        // Spawning at the same spot has to load the template again through the pool, which the
        // check below reads from _hasTemplateObject.
        foreach (var part in Spawn(crate, origin + forward * 2f + Vector3.up, spnAgain)) yield return part;
        var again = spnAgain.Go;
        // again being set while the template flag is true shows that the pool reloaded the
        // template and handed out a fresh copy.
        Check("spawns again after the unload", again != null && pool._hasTemplateObject, PoolState(pool));
        if (again == null) yield break;
        for (int i = 0; i < 10; i++) yield return null;
        string visualsAfter = "";
        Step("visuals", () => visualsAfter = Visuals(again));
        // The counts must match the first copy exactly, and a result of zero renderers is
        // rejected, so an empty copy can't pass by matching an empty reference.
        Check("the new copy looks like the first one",
            visualsAfter == visualsBefore && !visualsAfter.StartsWith("renderers 0"),
            visualsAfter);
        // The last copy goes back to the pool so the live test starts without it out.
        Step("despawn C", () => EntityOf(again).Despawn());
    }

    /// <summary>
    /// Places four items around the player, lets the cleaner run on a faster clock and checks what
    /// it removes, keeps, trims and unloads, then that a removed item can spawn again.
    /// </summary>
    static IEnumerable Live(Engine engine)
    {
        Cleaner cleaner = engine.Cleaner;
        Vector3 origin = Origin(out var forward);
        string npcCrate = Get("npc", Npc);
        var spnBehind = new Spawned();
        var spnFront = new Spawned();
        var spnNear = new Spawned();
        var spnNpc = new Spawned();
        // The prop goes 7 m behind the player, a gun 5 m ahead, another gun 1.2 m behind, within
        // reach, and the NPC 9 m behind and 0.2 m up.
        foreach (var part in Spawn(Prop, origin - forward * 7f + Vector3.up, spnBehind)) yield return part;
        foreach (var part in Spawn(Gun, origin + forward * 5f + Vector3.up, spnFront)) yield return part;
        foreach (var part in Spawn(Gun, origin - forward * 1.2f + Vector3.up, spnNear)) yield return part;
        foreach (var part in Spawn(npcCrate, origin - forward * 9f + Vector3.up * 0.2f, spnNpc)) yield return part;
        var behind = spnBehind.Go;
        var front = spnFront.Go;
        var near = spnNear.Go;
        var npc = spnNpc.Go;
        Check("live items spawned", behind != null && front != null && near != null && npc != null);
        // The NPC is tested apart, yet it has the same effect: the section stops when any of the
        // four is missing.
        if (behind == null || front == null || near == null) yield break;
        if (npc == null) yield break;
        // Thirty frames let every item register with its pool and the cleaner before Describe
        // reads them.
        for (int i = 0; i < 30; i++) yield return null;
        string behindVisuals = "";
        Step("describe", () =>
        {
            Out("behind: " + cleaner.Describe(behind.GetComponent<Poolee>()));
            Out("front:  " + cleaner.Describe(front.GetComponent<Poolee>()));
            Out("near:   " + cleaner.Describe(near.GetComponent<Poolee>()));
            Out("npc:    " + cleaner.Describe(npc.GetComponent<Poolee>()));
            behindVisuals = Visuals(behind);
        });

        // Everything runs on the cleaner's own clock, so the test drives that
        // clock directly instead of waiting out the idle time.
        int minutes = RealView.Settings.Prefs.CleanerMinutes.Value;
        // The cleaner prefs are saved before they are forced, and both go back at the end of the
        // section.
        bool wasOn = RealView.Settings.Prefs.Cleaner.Value;
        RealView.Settings.Prefs.Cleaner.Value = true;
        // At TestTimeScale 30, 10 cleaner minutes pass in 20 real seconds. The 16 s wait below is
        // 8 minutes on that clock, short of the idle time, and the 40 s after it brings the total
        // to 28 minutes.
        RealView.Settings.Prefs.CleanerMinutes.Value = 10;
        cleaner.TestAlwaysPresent = true;
        // TestAlwaysPresent is switched off again at the end, and the time scale goes back to 1 as
        // soon as the waits are over.
        cleaner.TestTimeScale = 30f;
        // The totals are taken now, and the checks use differences from them, so whatever the
        // cleaner did earlier in the session doesn't count.
        int removed = cleaner.Removed;
        int trimmed = cleaner.Trimmed;
        int unloaded = cleaner.Unloaded;

        Win32.TryGetProcessMemory(out long privateBefore, out _);
        // This wait ends before the idle time on the cleaner's clock, so nothing may be gone yet.
        float early = Clock.Now + 16f;
        while (Clock.Now < early) yield return null;
        // Both the unchanged Removed count and the prop still being out have to hold.
        Check("nothing is removed before the idle time",
            cleaner.Removed == removed && IsOut(behind), cleaner.Status + "; " + cleaner.Totals);

        // Past the idle time, the items behind and out of reach should qualify for removal.
        float until = Clock.Now + 40f;
        while (Clock.Now < until) yield return null;
        // The removed groups get an unload each, which is spread out over the frames.
        until = Clock.Now + float.Parse(Get("unloadwait", "120"));
        while (cleaner.Unloaded - unloaded < 2 && Clock.Now < until) yield return null;
        // The normal rate comes back right after the waits, before the results are read.
        cleaner.TestTimeScale = 1f;

        Win32.TryGetProcessMemory(out long privateAfter, out _);
        Out($"cleaner: {cleaner.Status}; {cleaner.Totals}; last: {cleaner.LastAction}; {cleaner.PlayMinutes:0.0} min on its clock");
        Out($"game memory {privateBefore} MB -> {privateAfter} MB ({privateBefore - privateAfter} MB given back)");
        // Exactly two removals, the prop and the NPC, and neither may still be out.
        Check("the unused items behind the player were removed",
            cleaner.Removed - removed == 2 && !IsOut(behind) && !IsOut(npc));
        Check("the item in view was kept", IsOut(front));
        Check("the item within reach was kept", IsOut(near));
        // Trims and unloads are checked with at least two, since one removal can give more than
        // one trim.
        Check("their spare copies were freed", cleaner.Trimmed - trimmed >= 2, cleaner.Totals);
        Check("their assets were unloaded", cleaner.Unloaded - unloaded >= 2, cleaner.Totals);
        Step("gun pool", () =>
        {
            // The gun is still out, so its assets must still be there.
            Pool gunPool = FindPool(Gun);
            Check("an item still in use keeps its assets",
                gunPool != null && gunPool._hasTemplateObject && gunPool._templateObject != null,
                PoolState(gunPool));
        });

        // An item the cleaner unloaded has to load again through the game's own spawner.
        var spnAgain = new Spawned();
        // Spawns the prop type again, the one removed from behind the player, to see its pool
        // reload what the cleaner unloaded.
        foreach (var part in Spawn(Prop, origin + forward * 3f + Vector3.up, spnAgain)) yield return part;
        var again = spnAgain.Go;
        Check("an item the cleaner unloaded spawns again", again != null);
        if (again != null)
        {
            for (int i = 0; i < 10; i++) yield return null;
            string visuals = "";
            Step("visuals", () => visuals = Visuals(again));
            // Compared with the visuals of the prop taken before the cleaner ran.
            Check("and it looks like it did before", visuals == behindVisuals && !visuals.StartsWith("renderers 0"), visuals);
        }
        // The cleaner prefs go back to what the player had. TestTimeScale was already reset above.
        RealView.Settings.Prefs.CleanerMinutes.Value = minutes;
        RealView.Settings.Prefs.Cleaner.Value = wasOn;
        cleaner.TestAlwaysPresent = false;
    }

    /// <summary>
    /// Loads a second level on a live session and checks that the loading screen is noticed, that
    /// the cleaner forgets and rescans, and optionally that loading smoothing raised the loading
    /// priority and ran a memory clean.
    /// </summary>
    static IEnumerable NextLevel(Engine engine, string level)
    {
        Cleaner cleaner = engine.Cleaner;
        // Baselines for the scan and load counters, so each check can expect exactly one more.
        int scans = cleaner.LevelScans;
        int loads = engine.Levels.Loads;
        // Optional, so the test can run the same load with the loading smoothing
        // on (smoothing=smooth|max).
        Settings.SmoothLevel previous = RealView.Settings.Prefs.Smoothing.Value;
        // Parsing ignores case. An empty, unknown or Off value leaves smoothing as it is and skips
        // the smoothing checks.
        bool smooth = Enum.TryParse<Settings.SmoothLevel>(Get("smoothing", ""), true, out var chosen) &&
                      chosen != Settings.SmoothLevel.Off;
        if (smooth)
        {
            RealView.Settings.Prefs.Smoothing.Value = chosen;
            // Applying the chosen smoothing a few frames before the load lets it be in force when
            // the loading screen starts.
            Step("smoothing on", engine.ApplySmoothing);
            for (int i = 0; i < 5; i++) yield return null;
        }
        // The play priority taken before the load is the value the loading priority must return to
        // afterwards.
        var playPriority = Application.backgroundLoadingPriority;
        // Any change to LastGcMs during the load counts as a clean on the loading screen.
        float lastGc = engine.Smooth.LastGcMs;
        Out($"second level: asking the game to load {level} (stream {engine.Levels.Status}, loads so far {loads}, cleaner {cleaner.Status}, smoothing {RealView.Settings.Prefs.Smoothing.Value}, loading priority {playPriority})");
        Step("load second level", () => SceneStreamer.Load(new Barcode(level), null));
        float until = Clock.Now + 15f;
        while (!engine.Smooth.Loading && Clock.Now < until) yield return null;
        // Loads must rise by exactly one, so a second load counted for the same request fails.
        Check("the next level's loading screen is noticed",
            engine.Smooth.Loading && engine.Levels.Loads == loads + 1,
            $"stream {engine.Levels.Status}, loads {engine.Levels.Loads}");
        // Read as soon as loading is noticed: nothing watched and no pools may remain from the old
        // level.
        Check("the cleaner forgets the old level at once", cleaner.Watching == 0 && cleaner.PoolCount == 0, cleaner.Status);
        // Sampled while the level is still loading, to compare with the play priority afterwards.
        var loadPriority = Application.backgroundLoadingPriority;
        until = Clock.Now + float.Parse(Get("leveltimeout", "180"));
        while (engine.Smooth.Loading && Clock.Now < until) yield return null;
        Check("the second level loaded", !engine.Smooth.Loading, "stream " + engine.Levels.Status);
        if (smooth)
        {
            // Loading must run at High and the priority must be back at its play value once
            // loading ends.
            Check("loading ran at full speed and went back afterwards",
                loadPriority == ThreadPriority.High && Application.backgroundLoadingPriority == playPriority,
                $"play {playPriority}, loading {loadPriority}, after {Application.backgroundLoadingPriority}");
            Check("memory was cleaned on the loading screen",
                engine.Smooth.LastGcMs != lastGc, $"{engine.Smooth.LastGcMs:0} ms");
            // Smoothing goes back to the player's choice only when the test changed it.
            RealView.Settings.Prefs.Smoothing.Value = previous;
            Step("smoothing back", engine.ApplySmoothing);
        }

        // Waits up to 40 s for the cleaner to finish one scan of the new level.
        until = Clock.Now + 40f;
        while (cleaner.LevelScans == scans && Clock.Now < until) yield return null;
        // One more scan, something watched, and every watched item counted as a map item.
        Check("the cleaner scans the new level as the map's own",
            cleaner.LevelScans == scans + 1 && cleaner.Watching > 0 && cleaner.MapItems == cleaner.Watching,
            $"{cleaner.Status}; map items {cleaner.MapItems}; from spawners {cleaner.MapSpawns}");
    }

    // Screenshots of every look preset, of the upscaler's sharpening and of
    // the sharpen option with its trial, confirm and switch-off.
    static IEnumerable Shots(Engine engine)
    {
        // Screenshots go to a shots folder in the user data folder, which is created when missing.
        string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "RealView", "shots");
        Directory.CreateDirectory(dir);
        Vector3 origin = Origin(out var forward);

        var spnNpc = new Spawned();
        var spnProp = new Spawned();
        // The NPC at 2.6 m and the prop at 1.6 m ahead give each shot something close in frame.
        foreach (var part in Spawn(Get("npc", Npc), origin + forward * 2.6f + Vector3.up * 0.1f, spnNpc)) yield return part;
        foreach (var part in Spawn(Prop, origin + forward * 1.6f - Vector3.up * 0.2f, spnProp)) yield return part;
        // shotwait, 6 s by default, lets the spawned items settle before the first capture.
        float until = Clock.Now + float.Parse(Get("shotwait", "6"));
        while (Clock.Now < until) yield return null;
        Out($"screen {Screen.width}x{Screen.height}, fullscreen {Screen.fullScreen}");

        var previousLook = RealView.Settings.Prefs.Look.Value;
        // Every look preset but Custom is applied and captured, and the file is named after the
        // preset.
        foreach (RealView.Settings.LookPreset look in Enum.GetValues(typeof(RealView.Settings.LookPreset)))
        {
            if (look == RealView.Settings.LookPreset.Custom) continue;
            RealView.Settings.Prefs.Look.Value = look;
            Step("look " + look, engine.Look.Apply);
            // Twenty frames let the preset take effect before the capture.
            for (int i = 0; i < 20; i++) yield return null;
            string file = Path.Combine(dir, "look-" + look + ".png");
            Step("shot " + look, () => ScreenCapture.CaptureScreenshot(file));
            // The capture is written at the end of a frame, so the frames after it keep the next
            // change out of the image.
            for (int i = 0; i < 10; i++) yield return null;
        }
        RealView.Settings.Prefs.Look.Value = previousLook;
        Step("look restore", engine.Look.Apply);
        for (int i = 0; i < 20; i++) yield return null;

        // Both blocks below read and write the active URP asset directly and are skipped when
        // there is none.
        var asset = UniversalRenderPipeline.asset;
        if (asset != null && On("fsr", true))
        {
            // The upscaler values are saved here and written back in the restore step.
            var filter = asset.upscalingFilter;
            bool over = asset.fsrOverrideSharpness;
            float sharp = asset.fsrSharpness;
            Step("fsr off shot", () => ScreenCapture.CaptureScreenshot(Path.Combine(dir, "fsr-off.png")));
            for (int i = 0; i < 10; i++) yield return null;
            Step("fsr on", () =>
            {
                asset.upscalingFilter = UpscalingFilterSelection.FSR;
                asset.fsrOverrideSharpness = true;
                // Parsed with the invariant culture, so "0.92" reads the same on systems that use
                // a comma as the decimal separator.
                asset.fsrSharpness = float.Parse(Get("fsrsharpness", "0.92"), System.Globalization.CultureInfo.InvariantCulture);
            });
            for (int i = 0; i < 30; i++) yield return null;
            Step("fsr on shot", () => ScreenCapture.CaptureScreenshot(Path.Combine(dir, "fsr-on.png")));
            for (int i = 0; i < 10; i++) yield return null;
            Step("fsr restore", () =>
            {
                asset.upscalingFilter = filter;
                asset.fsrOverrideSharpness = over;
                asset.fsrSharpness = sharp;
            });
            for (int i = 0; i < 30; i++) yield return null;
            Step("fsr restored shot", () => ScreenCapture.CaptureScreenshot(Path.Combine(dir, "fsr-restored.png")));
            for (int i = 0; i < 10; i++) yield return null;
            Out($"fsr shots done at render scale {asset.renderScale:0.00}");
        }

        if (asset != null && On("sharpen", true))
        {
            var sharpen = engine.Sharpen;
            var filter = asset.upscalingFilter;
            bool over = asset.fsrOverrideSharpness;
            float sharp = asset.fsrSharpness;
            bool wasOn = RealView.Settings.Prefs.Sharpen.Value;
            // gameOwn compares with the values taken before any change, within 0.001 for the
            // sharpness.
            Func<bool> gameOwn = () => asset.upscalingFilter == filter && asset.fsrOverrideSharpness == over
                && Math.Abs(asset.fsrSharpness - sharp) < 0.001f;
            // The expected sharpness is the preference clamped into 0..1: a SharpenStrength of 1.3
            // must show as an FSR sharpness of 1.0.
            Func<bool> sharpened = () => asset.upscalingFilter == UpscalingFilterSelection.FSR && asset.fsrOverrideSharpness
                && Math.Abs(asset.fsrSharpness - Mathf.Clamp(RealView.Settings.Prefs.SharpenStrength.Value, 0f, 1f)) < 0.001f;

            // Switching off first gives the trial a known start state, whatever the player had
            // saved.
            Step("sharpen off first", sharpen.SwitchOff);
            Check("sharpen starts off", !sharpen.Wanted && gameOwn(), sharpen.Status);
            Step("sharpen trial", sharpen.StartTrial);
            for (int i = 0; i < 30; i++) yield return null;
            // During the trial the effect has to be active while the saved Sharpen preference
            // stays false.
            Check("sharpen trial applies and saves nothing",
                sharpen.OnTrial && sharpen.Active && sharpened() && !RealView.Settings.Prefs.Sharpen.Value, sharpen.Status);
            Step("sharpen shot", () => ScreenCapture.CaptureScreenshot(Path.Combine(dir, "sharpen-on.png")));
            for (int i = 0; i < 10; i++) yield return null;
            // Confirm turns the trial into a saved choice, and its return value is ignored here.
            Step("sharpen confirm", () => sharpen.Confirm());
            Check("sharpen confirmed is saved",
                !sharpen.OnTrial && RealView.Settings.Prefs.Sharpen.Value && sharpened(), sharpen.Status);
            Step("sharpen off", sharpen.SwitchOff);
            for (int i = 0; i < 30; i++) yield return null;
            Check("sharpen off restores the game's own setting",
                !sharpen.Wanted && !RealView.Settings.Prefs.Sharpen.Value && gameOwn(),
                $"{asset.upscalingFilter} {asset.fsrOverrideSharpness} {asset.fsrSharpness:0.00}");
            Step("sharpen off shot", () => ScreenCapture.CaptureScreenshot(Path.Combine(dir, "sharpen-off.png")));
            for (int i = 0; i < 10; i++) yield return null;
            // A trial that is never confirmed has to end by itself.
            Step("sharpen second trial", sharpen.StartTrial);
            // The wait allows TrialSeconds plus a 5 s margin, and ends early once the trial is
            // over.
            float trialEnd = Clock.Now + SharpenController.TrialSeconds + 5f;
            while (sharpen.OnTrial && Clock.Now < trialEnd) yield return null;
            for (int i = 0; i < 5; i++) yield return null;
            Check("an unconfirmed trial switches itself off",
                !sharpen.Wanted && !RealView.Settings.Prefs.Sharpen.Value && gameOwn(), sharpen.Status);
            // After the trial has expired, Confirm must return false and leave nothing wanted.
            Check("a late confirm keeps nothing", !sharpen.Confirm() && !sharpen.Wanted);
            // The player's saved choice is put back and applied through the controller.
            RealView.Settings.Prefs.Sharpen.Value = wasOn;
            Step("sharpen back to the saved choice", sharpen.Apply);
        }

        Out("shots written to " + dir);
    }

    /// <summary>
    /// Steps through the mod's realism options one at a time against the game's pipeline asset,
    /// checks the shadows, SSR and HBAO values each should give, probes the retry and frame-budget
    /// logic, and ends by checking that Mode Off hands back exactly the game's settings.
    /// </summary>
    static IEnumerable RealismTest(Engine engine)
    {
        // The game's custom pipeline asset. Without it no check here can run, so one FAIL is
        // recorded and the section stops.
        var asset = Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomPipelineAsset;
        if (asset == null) { Check("realism: pipeline asset", false); yield break; }
        // Same item layout as the carry tuple in Run: Item1 is Mode, then the six extras.
        var restore = (RealView.Settings.Prefs.Mode.Value, RealView.Settings.Prefs.SharpShadows.Value,
            RealView.Settings.Prefs.FarShadows.Value, RealView.Settings.Prefs.AmbientShadows.Value,
            RealView.Settings.Prefs.AmbientStrength.Value, RealView.Settings.Prefs.ExtraReflections.Value,
            RealView.Settings.Prefs.SmartBudget.Value);
        // The graphics controller whose Original, Tuning and FailedSettings the checks read.
        var gfx = engine.Graphics;

        // Writes all six extras in one place, so each step states the whole set. apply false only
        // writes the prefs and leaves the engine to a later ApplyGraphicsMode.
        void Choose(bool sharp, bool far, Extra ambient, Extra reflections, float strength = 1f, bool budget = false, bool apply = true)
        {
            RealView.Settings.Prefs.SharpShadows.Value = sharp;
            RealView.Settings.Prefs.FarShadows.Value = far;
            RealView.Settings.Prefs.AmbientShadows.Value = ambient;
            RealView.Settings.Prefs.AmbientStrength.Value = strength;
            RealView.Settings.Prefs.ExtraReflections.Value = reflections;
            RealView.Settings.Prefs.SmartBudget.Value = budget;
            if (apply) engine.OnRealismChanged();
        }

        // Shadow size, distance and cascades, SSR values, and HBAO active state with quality,
        // resolution, blur and intensity, used as check details.
        string Snapshot()
        {
            var h = GetHbao();
            string ao = h == null ? "none" : $"{h.GetQuality()}/{h.GetResolution()}/{h.GetBlurType()}/{h.GetAoIntensity():0.00}";
            return $"shadow {asset.mainLightShadowmapResolution}/{asset.shadowDistance:0}/{asset.shadowCascadeCount} ssr {asset.enableSSR}/{asset.maxSsrSteps}/{asset.ssrMinMip}/{asset.ssrHitRadius:0.000} ao {HbaoFeatureActive()}/{ao}";
        }

        // The fingerprint that Mode Off must reproduce. The HBAO quality appears only while the
        // feature is active, so a quality change on a switched-off effect does not break the
        // comparison.
        string RealState()
        {
            var h = GetHbao();
            string ao = h == null ? "none"
                : $"{h.GetResolution()}/{h.GetBlurType()}/{h.GetAoIntensity():0.00}" + (HbaoFeatureActive() ? "/" + h.GetQuality().ToString() : "");
            string ssr = asset.enableSSR ? $"on/{asset.maxSsrSteps}/{asset.ssrMinMip}/{asset.ssrHitRadius:0.000}" : "off";
            return $"shadow {asset.mainLightShadowmapResolution}/{asset.shadowDistance:0}/{asset.shadowCascadeCount} ssr {ssr} ao {HbaoFeatureActive()}/{ao} " +
                   $"scale {asset.renderScale:0.00} msaa {asset.msaaSampleCount} lod {QualitySettings.lodBias:0.00}";
        }

        // Held until just before the last log lines, so the settings written during the checks are
        // held back from the game's saved settings. The Dispose sits at the end of the section.
        var hold = GraphicsController.HoldSavedSettings();
        // Nothing tuned, so what follows reads the game's own settings as they stand.
        Choose(false, false, Extra.Off, Extra.Off, apply: false);
        RealView.Settings.Prefs.Mode.Value = RealView.Core.QualityMode.Off;
        Step("realism: mode off", () => engine.ApplyGraphicsMode(false));
        // Forty frames let mode changes settle before the state is read.
        for (int i = 0; i < 40; i++) yield return null;
        string game = "";
        Step("realism: game state", () => game = RealState());
        Out("realism: the game's own state: " + game + " :: " + Snapshot());
        // The game's saved settings are the baseline that Mode Off puts back.
        var wanted = gfx.Original;
        // Each saved value is set against the live pipeline, for example a render scale of 80
        // percent must read as 0.80 within 0.011. The shadow levels map as Low 1024, Medium 2048,
        // High 4096 and Ultra 8192, and any other level compares the asset with itself and passes.
        Check("realism: Mode Off shows the game's saved settings",
            wanted != null
                && Mathf.Abs(asset.renderScale - wanted.RenderScalePercent / 100f) < 0.011f
                && asset.msaaSampleCount == wanted.Msaa
                && asset.enableSSR == (wanted.Ssr > Level.Off)
                && HbaoFeatureActive() == (wanted.Hbao > Level.Off)
                && asset.shadowCascadeCount == wanted.ShadowCascades
                && Mathf.Abs(QualitySettings.lodBias - wanted.LodBiasPercent / 100f) < 0.011f
                && asset.mainLightShadowmapResolution == (
                    wanted.Shadows == Level.Low ? 1024 : wanted.Shadows == Level.Medium ? 2048
                        : wanted.Shadows == Level.High ? 4096 : wanted.Shadows == Level.Ultra ? 8192
                        : asset.mainLightShadowmapResolution),
            "saved " + wanted?.Serialize() + " :: " + game);

        // Performance with every extra off is the base the following steps add to.
        RealView.Settings.Prefs.Mode.Value = RealView.Core.QualityMode.Performance;
        Step("realism: performance", () => engine.ApplyGraphicsMode(false));
        for (int i = 0; i < 40; i++) yield return null;
        string plain = "";
        Step("realism: plain state", () => plain = Snapshot());
        // Performance alone must give the 1024 map, no SSR, no HBAO and no tuning.
        Check("realism: Performance alone has small shadows and no extras",
            asset.mainLightShadowmapResolution == 1024 && !asset.enableSSR
                && !HbaoFeatureActive() && gfx.Tuning.IsNone, plain);

        // Each option is toggled alone, and 10 frames are allowed before its effect is read.
        Step("sharp", () => Choose(true, false, Extra.Off, Extra.Off));
        for (int i = 0; i < 10; i++) yield return null;
        Check("realism: Sharp Shadows gives the 4096 map and nothing else",
            asset.mainLightShadowmapResolution == 4096 && Mathf.Abs(asset.shadowDistance - 25f) < 0.5f
                && !asset.enableSSR && !HbaoFeatureActive(), Snapshot());
        // Far Shadows is set without Sharp here, and the check still expects the 4096 map.
        Step("far", () => Choose(false, true, Extra.Off, Extra.Off));
        for (int i = 0; i < 10; i++) yield return null;
        Check("realism: Far Shadows reach 50 m on the sharp map",
            asset.mainLightShadowmapResolution == 4096 && Mathf.Abs(asset.shadowDistance - 50f) < 0.5f, Snapshot());
        Step("far off", () => Choose(true, false, Extra.Off, Extra.Off));
        for (int i = 0; i < 10; i++) yield return null;
        Check("realism: Far Shadows off puts the distance back",
            Mathf.Abs(asset.shadowDistance - 25f) < 0.5f, Snapshot());
        // ao is read once here and reused by later checks, which expect the same HBAO component to
        // stay in the profile.
        Step("ambient lite", () => Choose(true, false, Extra.Lite, Extra.Off));
        for (int i = 0; i < 10; i++) yield return null;
        var ao = GetHbao();
        Check("realism: Ambient Shadows Lite is the game's low level at the subtle strength",
            ao != null && HbaoFeatureActive()
                && ao.GetResolution() == Il2CppHorizonBasedAmbientOcclusion.Universal.HBAO.Resolution.Full
                && ao.GetBlurType() == Il2CppHorizonBasedAmbientOcclusion.Universal.HBAO.BlurType.None
                && ao.GetQuality() == Il2CppHorizonBasedAmbientOcclusion.Universal.HBAO.Quality.Low
                && Mathf.Abs(ao.GetAoIntensity() - 1.2f) < 0.02f,
            Snapshot() + " :: " + gfx.TuningStatus + $" :: components {gfx.AoComponents}");
        // Lite gives 1.2 at strength 1, so strength 1.5 must give 1.2 × 1.5 = 1.8 within 0.02.
        Step("ambient strength", () => Choose(true, false, Extra.Lite, Extra.Off, 1.5f));
        for (int i = 0; i < 10; i++) yield return null;
        Check("realism: Ambient Strength scales it",
            ao != null && Mathf.Abs(ao.GetAoIntensity() - 1.8f) < 0.02f, Snapshot());
        // Something else writes the game's own strength over the tuned one;
        // the tuning has to put its own back.
        Step("strength reset", () =>
        {
            // Writes the game's own strength of 2 over the tuned 1.8.
            if (ao != null) ao.SetAoIntensity(2f);
        });
        // The snapshot three frames after the reset goes into the detail, to show how far the
        // tuning had got by then.
        for (int i = 0; i < 3; i++) yield return null;
        string before = Snapshot();
        // Waits up to 5 s for the tuned 1.8 to come back.
        float watchEnd = Clock.Now + 5f;
        while (Clock.Now < watchEnd && (ao == null || Mathf.Abs(ao.GetAoIntensity() - 1.8f) > 0.02f)) yield return null;
        Check("realism: the strength returns after something resets it",
            ao != null && Mathf.Abs(ao.GetAoIntensity() - 1.8f) < 0.02f,
            "right after the reset: " + before + "; now: " + Snapshot());
        if (On("aoprobe", true))
        {
            // Each of these calls the game's own API in a way that might switch
            // the effect off; after each one the effect has to be on again.
            var pendingFull = typeof(GraphicsController).GetField("_pendingFull", BindingFlags.NonPublic | BindingFlags.Instance);
            // Private controller fields read only for the trail lines. If a field isn't found,
            // PendingState prints empty values instead of failing.
            var pendingFields = typeof(GraphicsController).GetField("_pendingFields", BindingFlags.NonPublic | BindingFlags.Instance);
            // Each entry pairs a label with one call into the game's graphics API, and the first,
            // which does nothing, is the control.
            var probes = new List<(string, Action)>
            {
                ("nothing", () => { }),
                ("game setter, saved left as the game wrote it",
                    () => Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetHBAOVariables(Il2CppSLZ.Marrow.SaveData.SettingLevel.Low)),
                ("game setter, saved put back",
                    () => { using (GraphicsController.HoldSavedSettings())
                        Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetHBAOVariables(Il2CppSLZ.Marrow.SaveData.SettingLevel.Low); }),
                ("saved value written and put back, no setter", () =>
                {
                    var s = GraphicsController.GameSettings;
                    var old = s.HBAO;
                    s.HBAO = Il2CppSLZ.Marrow.SaveData.SettingLevel.Low;
                    s.HBAO = old;
                }),
                ("msaa setter with the current value", () =>
                {
                    using (GraphicsController.HoldSavedSettings())
                        Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetMSAAVariables(asset.msaaSampleCount);
                }),
                ("render scale setter with the current value", () =>
                {
                    using (GraphicsController.HoldSavedSettings())
                        Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetRenderscale(Mathf.RoundToInt(asset.renderScale * 100f));
                }),
                ("shadow setter with the current value", () =>
                {
                    using (GraphicsController.HoldSavedSettings())
                        Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetShadowVariables(Il2CppSLZ.Marrow.SaveData.SettingLevel.High);
                }),
                ("check render features", () => Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CheckRenderfeatures()),
            };
            // Reads the controller's pending flags by reflection, so the trail shows whether a
            // full or partial re-apply is queued.
            string PendingState()
                => $"pendingFull {pendingFull?.GetValue(gfx)} fields {(pendingFields?.GetValue(gfx) as System.Collections.Generic.HashSet<string>)?.Count}";
            foreach (var (label, probe) in probes)
            {
                // Every probe starts with the effect switched off and then on again, so each one
                // begins from the same fresh Lite state.
                Step("probe off", () => Choose(true, false, Extra.Off, Extra.Off));
                for (int i = 0; i < 5; i++) yield return null;
                Step("probe on", () => Choose(true, false, Extra.Lite, Extra.Off));
                for (int i = 0; i < 5; i++) yield return null;
                // The trail records the state before the call, in the same frame, for three frames
                // after it and once after 2.5 s, so a failure shows when the effect went off and
                // whether it came back.
                var trail = new System.Text.StringBuilder(
                    $"start on {HbaoFeatureActive()} saved {GameSetting()} {PendingState()}; ");
                // A probe that throws is recorded as a FAIL and the loop goes on to the next one.
                Step("probe " + label, probe);
                trail.Append($"same frame on {HbaoFeatureActive()} saved {GameSetting()} {PendingState()}; ");
                for (int i = 1; i <= 3; i++)
                {
                    yield return null;
                    trail.Append($"frame {i} on {HbaoFeatureActive()} {PendingState()}; ");
                }
                // The check after this wait only passes if the effect is on 2.5 s after the call.
                float settle = Clock.Now + 2.5f;
                while (Clock.Now < settle) yield return null;
                trail.Append($"later on {HbaoFeatureActive()} saved {GameSetting()}");
                Out($"ao probe [{label}]: {trail}");
                Check("realism: the effect is on again after [" + label + "]",
                    HbaoFeatureActive(), trail.ToString());
                // Ends each probe by calling the game's HBAO setter at Low inside a hold, the same
                // call that the second and third probes make.
                Step("probe saved back", () =>
                {
                    using (GraphicsController.HoldSavedSettings())
                        Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetHBAOVariables(Il2CppSLZ.Marrow.SaveData.SettingLevel.Low);
                });
            }
            Step("probe end", () => Choose(true, false, Extra.Off, Extra.Off));
            for (int i = 0; i < 5; i++) yield return null;
        }
        // Full must be the game's medium quality at its own intensity of 2.
        Step("ambient full", () => Choose(true, false, Extra.Full, Extra.Off));
        for (int i = 0; i < 10; i++) yield return null;
        Check("realism: Ambient Shadows Full is the game's medium at its own strength",
            ao != null && HbaoFeatureActive()
                && ao.GetResolution() == Il2CppHorizonBasedAmbientOcclusion.Universal.HBAO.Resolution.Full
                && ao.GetBlurType() == Il2CppHorizonBasedAmbientOcclusion.Universal.HBAO.BlurType.None
                && ao.GetQuality() == Il2CppHorizonBasedAmbientOcclusion.Universal.HBAO.Quality.Medium
                && Mathf.Abs(ao.GetAoIntensity() - 2f) < 0.02f, Snapshot());
        // Switching ambient off must put the game's strength of 2 back on the component while
        // Reflections Lite shows 10 SSR steps.
        Step("reflections lite", () => Choose(true, false, Extra.Off, Extra.Lite));
        for (int i = 0; i < 10; i++) yield return null;
        Check("realism: Reflections Lite is the game's low level, and ambient shadows are off again with their strength put back",
            asset.enableSSR && asset.maxSsrSteps == 10 && !HbaoFeatureActive()
                && ao != null && Mathf.Abs(ao.GetAoIntensity() - 2f) < 0.02f, Snapshot());
        // Reflections Full shows 20 steps, and the retry test below expects that value to come
        // back.
        Step("reflections full", () => Choose(true, false, Extra.Off, Extra.Full));
        for (int i = 0; i < 10; i++) yield return null;
        Check("realism: Reflections Full is the game's medium",
            asset.enableSSR && asset.maxSsrSteps == 20, Snapshot());
        // A setting the game refused is marked as failed and retried later.
        // The refusal is simulated by marking it and spoiling the value.
        var failed = typeof(GraphicsController).GetField("_failed", BindingFlags.NonPublic | BindingFlags.Instance)
            ?.GetValue(gfx) as HashSet<string>;
        // Private controller fields reached by reflection. When either is missing, the retry test
        // is replaced by a FAIL.
        var retryAt = typeof(GraphicsController).GetField("_retryAt", BindingFlags.NonPublic | BindingFlags.Instance);
        if (failed != null && retryAt != null)
        {
            // A wrong SSR step count stands in for a refused setting, so a retry is seen when the
            // value goes back to 20.
            asset.maxSsrSteps = 99;
            failed.Add("Ssr");
            // The retry is due one second from now on the unscaled clock, the clock used for
            // _retryAt.
            retryAt.SetValue(gfx, Time.unscaledTime + 1f);
            // Waits up to 6 s for the step count to change from 99.
            float retryWatch = Clock.Now + 6f;
            while (Clock.Now < retryWatch && asset.maxSsrSteps == 99) yield return null;
            // The retry must restore the 20 steps of Reflections Full and leave no setting marked
            // as failed.
            Check("realism: a refused setting is applied on a second try",
                asset.maxSsrSteps == 20 && gfx.FailedSettings.Length == 0,
                Snapshot() + " refused: " + gfx.FailedSettings);
        }
        else Check("realism: retry hooks found", false);
        // Every extra on with the budget enabled, so the budget has two tiers to take away.
        Step("budget on", () => Choose(true, true, Extra.Lite, Extra.Lite, budget: true));
        for (int i = 0; i < 10; i++) yield return null;
        // OnWindow is fed directly on a clock of its own, so the budget steps
        // without waiting for a real overload.
        var handler = typeof(Engine).GetMethod("OnWindow", BindingFlags.NonPublic | BindingFlags.Instance);
        string aoOn = Snapshot();
        // Tier 2 stands for all extras running, and the far 50 m shadows must be on with them.
        Check("realism: all extras on",
            engine.Extras != null && engine.Extras.Tier == 2 && HbaoFeatureActive() && asset.enableSSR
                && Mathf.Abs(asset.shadowDistance - 50f) < 0.5f,
            aoOn + " :: " + engine.ExtrasStatus());
        if (handler != null && engine.Extras != null)
        {
            // The virtual clock starts 1000 s ahead of real time, and each call moves it 2 s on,
            // so the handler sees time pass without the test waiting for it.
            float virtualClock = UnityEngine.Time.unscaledTime + 1000f;
            var order = new List<string>();
            // Up to 40 samples are fed, stopping once the tier reaches 0. Only tier changes are
            // recorded.
            for (int i = 0; i < 40 && engine.Extras.Tier > 0; i++)
            {
                int tier = engine.Extras.Tier;
                // The handler is called directly by reflection, with the same sample each time.
                handler.Invoke(engine, new object[] { virtualClock += 2f, new RealView.Core.WindowSample(0.5f, false) });
                if (engine.Extras.Tier != tier)
                    order.Add($"{engine.Extras.Tier}: ao {HbaoFeatureActive()} ssr {asset.enableSSR}");
            }
            for (int i = 0; i < 10; i++) yield return null;
            // Exactly two tier drops must happen, ambient shadows first at tier 1 and reflections
            // at tier 0.
            Check("realism: missed frames pause ambient shadows first, then reflections",
                order.Count == 2 && order[0] == "1: ao False ssr True" && order[1] == "0: ao False ssr False",
                string.Join(" | ", order));
            Check("realism: paused extras leave the free shadow options on",
                asset.mainLightShadowmapResolution == 4096 && Mathf.Abs(asset.shadowDistance - 50f) < 0.5f,
                Snapshot() + " :: " + engine.ExtrasStatus());
            // Up to 400 samples of the second kind are fed until the tier is back at 2.
            for (int i = 0; i < 400 && engine.Extras.Tier < 2; i++)
                handler.Invoke(engine, new object[] { virtualClock += 2f, new RealView.Core.WindowSample(0f, false) });
            for (int i = 0; i < 10; i++) yield return null;
            var ao2 = GetHbao();
            // Coming back must restore the Lite tuning: 10 SSR steps and a strength of 1.2.
            Check("realism: a clean stretch brings every extra back, tuned as before",
                engine.Extras.Tier == 2 && HbaoFeatureActive() && asset.enableSSR && asset.maxSsrSteps == 10
                    && ao2 != null && Mathf.Abs(ao2.GetAoIntensity() - 1.2f) < 0.02f,
                Snapshot() + " :: " + engine.ExtrasStatus());
        }
        else Check("realism: budget hooks found", false);
        // Quality is a mode with its own effects, and the extras must not retune them.
        RealView.Settings.Prefs.Mode.Value = RealView.Core.QualityMode.Quality;
        Step("realism: quality", () => engine.ApplyGraphicsMode(false));
        for (int i = 0; i < 40; i++) yield return null;
        var aoQuality = GetHbao();
        // With Quality, HBAO must keep the game's medium quality at strength 2, with SSR at 10
        // steps and no AO tuning set.
        Check("realism: a mode with its own effects keeps them",
            aoQuality != null && HbaoFeatureActive()
                && aoQuality.GetQuality() == Il2CppHorizonBasedAmbientOcclusion.Universal.HBAO.Quality.Medium
                && Mathf.Abs(aoQuality.GetAoIntensity() - 2f) < 0.02f
                && asset.maxSsrSteps == 10 && gfx.Tuning.AoIntensity <= 0f,
            Snapshot() + " :: " + engine.ExtrasStatus());
        // Performance is applied again with every extra on only to log the combined state.
        RealView.Settings.Prefs.Mode.Value = RealView.Core.QualityMode.Performance;
        Step("realism: performance again", () => engine.ApplyGraphicsMode(false));
        for (int i = 0; i < 40; i++) yield return null;
        Out("realism: with every extra over Performance: " + Snapshot() + " :: " + gfx.Describe());
        // Mode Off again is the state that the final check compares with the baseline taken at the
        // start.
        RealView.Settings.Prefs.Mode.Value = RealView.Core.QualityMode.Off;
        Step("realism: mode off again", () => engine.ApplyGraphicsMode(false));
        for (int i = 0; i < 40; i++) yield return null;
        string handedBack = "";
        Step("realism: handed back", () => handedBack = RealState());
        // Off by default. It logs the saved settings and the state after three of the game's own
        // refresh calls, then reads the handed-back state again.
        if (On("restoreprobe", false))
        {
            var saved = GraphicsController.GameSettings;
            Out($"restore probe: saved quality {saved?.GraphicsQuality.ToString() ?? "null"}, shadows {saved?.Shadows}, hbao {saved?.HBAO}, ssr {saved?.SSR}, lod {saved?.LODBias}; " +
                $"lodBias now {QualitySettings.lodBias:0.00}");
            Out("restore probe: after Release: " + Snapshot());
            // Each game call gets 20 frames before the state is logged.
            Step("probe refresh", () => Il2CppSLZ.Bonelab.SaveData.GraphicsManager.RefreshQualitySettings());
            for (int i = 0; i < 20; i++) yield return null;
            Out("restore probe: after RefreshQualitySettings: " + Snapshot() +
                $" lod {QualitySettings.lodBias:0.00} scale {asset.renderScale:0.00} msaa {asset.msaaSampleCount}");
            Step("probe custom set", () => Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomSet());
            for (int i = 0; i < 20; i++) yield return null;
            Out("restore probe: after CustomSet: " + Snapshot() +
                $" lod {QualitySettings.lodBias:0.00} scale {asset.renderScale:0.00} msaa {asset.msaaSampleCount}");
            Step("probe init custom", () => Il2CppSLZ.Bonelab.SaveData.GraphicsManager.InitializeCustomSettings());
            for (int i = 0; i < 20; i++) yield return null;
            Out("restore probe: after InitializeCustomSettings: " + Snapshot() +
                $" lod {QualitySettings.lodBias:0.00} scale {asset.renderScale:0.00} msaa {asset.msaaSampleCount}");
            Step("probe handed back", () => handedBack = RealState());
        }
        // Exact string match of RealState before and after, covering render scale, MSAA, LOD bias,
        // shadows, SSR and HBAO.
        Check("realism: Mode Off hands back exactly what the game had",
            handedBack == game, "before " + game + " :: after " + handedBack);
        // The six extras are written before Mode and applied together in one call.
        RealView.Settings.Prefs.SharpShadows.Value = restore.Item2;
        RealView.Settings.Prefs.FarShadows.Value = restore.Item3;
        RealView.Settings.Prefs.AmbientShadows.Value = restore.Item4;
        RealView.Settings.Prefs.AmbientStrength.Value = restore.Item5;
        RealView.Settings.Prefs.ExtraReflections.Value = restore.Item6;
        RealView.Settings.Prefs.SmartBudget.Value = restore.Item7;
        // Back to the player's own setting before the probe after it.
        RealView.Settings.Prefs.Mode.Value = restore.Item1;
        Step("realism: settings back", () => engine.ApplyGraphicsMode(false));
        for (int i = 0; i < 40; i++) yield return null;
        // The hold ends only after the player's settings are back and applied, so the restore
        // itself is held back like the rest.
        hold.Dispose();
        Out("realism: back on the player's settings: " + Snapshot() + " :: " + engine.ExtrasStatus());
        Out("realism: the game's saved settings afterwards: " +
            (GraphicsController.HoldSavedSettings() != null ? gfx.RefreshOriginal()?.Serialize() : ""));
    }

    /// <summary>
    /// Builds the one-line state that Run compares by prefix: shadow size and distance, SSR flag,
    /// HBAO feature flag and the strength of the first HBAO component.
    /// </summary>
    static string ExtrasState()
    {
        var asset = Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomPipelineAsset;
        if (asset == null) return "no pipeline asset";
        var data = Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomRendererData;
        var features = data != null ? data.rendererFeatures : null;
        // The game's index of the HBAO feature. An index outside the feature list reads as AO off
        // instead of throwing.
        int hbaoIndex = Il2CppSLZ.Bonelab.SaveData.GraphicsManager.HBAOFeature;
        bool ao = features != null && hbaoIndex >= 0 && hbaoIndex < features.Count
                  && features[hbaoIndex] != null && features[hbaoIndex].isActive;
        // Stays -1 when neither profile holds an HBAO component, and then prints as -1.00. Only
        // the first component found sets it, while components counts them all.
        float strength = -1f;
        int components = 0;
        foreach (var profile in new[] { Il2CppSLZ.Bonelab.SaveData.GraphicsManager.MainVolumeProfile,
                                        Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomVolumeProfile })
        {
            if (profile == null) continue;
            var comps = profile.components;
            for (int i = 0; i < comps.Count; i++)
            {
                var hbao = comps[i] != null
                    ? comps[i].TryCast<Il2CppHorizonBasedAmbientOcclusion.Universal.HBAO>() : null;
                if (hbao == null) continue;
                components++;
                if (strength < 0f) strength = hbao.GetAoIntensity();
            }
        }
        // The prefix that Run checks comes first, and the extra details are in parentheses after
        // it.
        return $"shadow {asset.mainLightShadowmapResolution}/{asset.shadowDistance:0} ssr {asset.enableSSR} " +
               $"ao {ao} strength {strength:0.00} " +
               $"(ssr steps {asset.maxSsrSteps}, cascades {asset.shadowCascadeCount}, " +
               $"ao components {components}, pipeline '{asset.name}')";
    }

    /// <summary>
    /// Returns the text before the first newline, trimmed. Without a newline, or with one as the
    /// first character, the text comes back unchanged, and null gives "".
    /// </summary>
    static string FirstLine(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        int cut = text.IndexOf('\n');
        return cut > 0 ? text.Substring(0, cut).Trim() : text;
    }

    /// <summary>
    /// Measures what each ambient, reflection and shadow level costs in frame time. Each level is
    /// timed against a base measured right before it, over several rounds, and the medians go to
    /// the log, with screenshots taken in the first round.
    /// </summary>
    static IEnumerable GfxProbe(Engine engine, string tag)
    {
        string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "RealView", "shots");
        Directory.CreateDirectory(dir);
        // Mode Off keeps the mod's tuning out of the levels set directly below.
        var saved = RealView.Settings.Prefs.Mode.Value;
        RealView.Settings.Prefs.Mode.Value = RealView.Core.QualityMode.Off;
        Step("mode off", () => engine.ApplyGraphicsMode(false));
        for (int i = 0; i < 30; i++) yield return null;
        // Logs the game's graphics objects and feature indices as they stand with Mode Off.
        Step("statics", () => DumpGfxStatics(tag));
        // Every write the game makes to its saved settings is parked for the
        // duration, so nothing this probe sets ends up in the save file.
        var holdSave = GraphicsController.HoldSavedSettings();
        // UniversalRenderPipeline.asset is the active pipeline asset, which is the one changed and
        // restored below.
        var asset = UniversalRenderPipeline.asset;
        if (asset == null) { Out(tag + " gfx: no pipeline asset"); yield break; }

        // VSync, the frame cap and render scale are saved here and put back after the rounds.
        int vsyncWas = QualitySettings.vSyncCount;
        int capWas = Application.targetFrameRate;
        float scaleWas = asset.renderScale;
        // With VSync off and the frame rate uncapped, frame times are not held to the display's
        // refresh, so a level's cost shows up in the measurement.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = -1;
        // gfxscale, 2.0 by default, raises the render resolution to make GPU cost larger and
        // easier to tell apart.
        asset.renderScale = float.Parse(Get("gfxscale", "2.0"), System.Globalization.CultureInfo.InvariantCulture);
        Out($"{tag} gfx: screen {Screen.width}x{Screen.height}, render scale {asset.renderScale:0.00}, msaa {asset.msaaSampleCount}, vsync was {vsyncWas}, target was {capWas}");

        // Only renderers that were enabled are switched off and recorded, so re-enabling this list
        // leaves renderers that were off as they were.
        var hidden = new List<Renderer>();
        Step("hide rig", () =>
        {
            var rm = Player.RigManager;
            if (rm == null) return;
            foreach (var r in rm.gameObject.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.enabled) { r.enabled = false; hidden.Add(r); }
        });

        // Every extra off and small shadows on one cascade: each level is
        // measured against this base, taken right before it.
        Action baseline = () =>
        {
            Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetHBAOVariables(Il2CppSLZ.Marrow.SaveData.SettingLevel.Off);
            Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetSSRVariables(Il2CppSLZ.Marrow.SaveData.SettingLevel.Off);
            Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetShadowVariables(Il2CppSLZ.Marrow.SaveData.SettingLevel.Low);
            Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetShadowCascades(1);
            asset.shadowDistance = 25f;
        };
        // Seven levels, each of which calls baseline first, so every level is measured on top of
        // the same base.
        var levels = new List<(string, Action)>
        {
            ("ambient-lite", () =>
            {
                baseline();
                SetAmbient(Il2CppSLZ.Marrow.SaveData.SettingLevel.Low, h => h.SetAoIntensity(1.2f));
            }),
            ("ambient-full", () =>
            {
                baseline();
                SetAmbient(Il2CppSLZ.Marrow.SaveData.SettingLevel.Medium, h => h.SetAoIntensity(2f));
            }),
            ("reflections-lite", () =>
            {
                baseline();
                Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetSSRVariables(Il2CppSLZ.Marrow.SaveData.SettingLevel.Low);
            }),
            ("reflections-full", () =>
            {
                baseline();
                Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetSSRVariables(Il2CppSLZ.Marrow.SaveData.SettingLevel.Medium);
            }),
            ("sharp-shadows", () =>
            {
                baseline();
                Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetShadowVariables(Il2CppSLZ.Marrow.SaveData.SettingLevel.High);
            }),
            ("sharp-far-shadows", () =>
            {
                baseline();
                Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetShadowVariables(Il2CppSLZ.Marrow.SaveData.SettingLevel.High);
                asset.shadowDistance = 50f;
            }),
            ("everything-lite", () =>
            {
                baseline();
                Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetShadowVariables(Il2CppSLZ.Marrow.SaveData.SettingLevel.High);
                asset.shadowDistance = 50f;
                Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetSSRVariables(Il2CppSLZ.Marrow.SaveData.SettingLevel.Low);
                SetAmbient(Il2CppSLZ.Marrow.SaveData.SettingLevel.Low, h => h.SetAoIntensity(1.2f));
            }),
        };
        // MSAA is raised to gfxmsaa, 8 by default, for the rounds and put back afterwards.
        int msaaWas = asset.msaaSampleCount;
        asset.msaaSampleCount = int.Parse(Get("gfxmsaa", "8"));
        // Sixty frames let the new render scale and MSAA settle before the first measurement.
        for (int i = 0; i < 60; i++) yield return null;
        // A one-element array carries Measure's result out, because an iterator cannot have out or
        // ref parameters.
        var samples = new float[1];
        var costs = new Dictionary<string, List<float>>();
        var baseCosts = new List<float>();
        float lastBase = 0f;
        var refusals = new Dictionary<string, string>();
        // gfxrounds, 3 by default, sets how many times every level is measured.
        int rounds = int.Parse(Get("gfxrounds", "3"));
        // rounds × 7 passes, each measuring base then level. With the defaults that is 21 pairs
        // and 42 measurements of at least 1.5 s each.
        for (int round = 0; round < rounds; round++)
        foreach (var tuple in levels)
        {
            // Screenshots are taken only in the first round, so each level is captured once.
            bool natural = round == 0;
            // The base is set again before every level, so the level before it does not carry into
            // this measurement.
            Step("base", baseline);
            foreach (var p in Measure(samples)) yield return p;
            lastBase = samples[0];
            baseCosts.Add(lastBase);
            // A level that throws is still measured. Its error is kept by name, and a later round
            // overwrites an earlier one.
            try { tuple.Item2(); }
            catch (Exception e) { refusals[tuple.Item1] = e.GetType().Name + " " + FirstLine(e.Message); }
            foreach (var p in Measure(samples)) yield return p;
            // The cost list is created on a level's first pass and appended to in later rounds.
            if (!costs.TryGetValue(tuple.Item1, out var list)) costs[tuple.Item1] = list = new List<float>();
            // Cost is the difference from the base just before: base 11.20 ms and level 12.00 ms
            // give +0.80 ms.
            list.Add(samples[0] - lastBase);
            if (natural)
            {
                Step("shot", () => ScreenCapture.CaptureScreenshot(Path.Combine(dir, tag + "-" + tuple.Item1 + ".png")));
                for (int f = 0; f < 4; f++) yield return null;
            }
        }
        // Sorted so that the first and last entries are the lowest and highest base times in the
        // log line.
        baseCosts.Sort();
        Out($"{tag} COST base: {Median(baseCosts):0.00} ms (lowest {baseCosts[0]:0.00}, highest {baseCosts[baseCosts.Count - 1]:0.00}) at msaa {asset.msaaSampleCount}; msaa {msaaWas} before");
        foreach (var tuple in levels)
        {
            var list = costs[tuple.Item1];
            refusals.TryGetValue(tuple.Item1, out var result);
            // The format shows a sign on every value: 0.8 prints as +0.80 and -0.3 as -0.30.
            Out($"{tag} COST {tuple.Item1}: {Median(list):+0.00;-0.00} ms [{string.Join(" ", list.ConvertAll(x => x.ToString("+0.00;-0.00")))}]{(result != null ? " ERROR " + result : "")}");
        }
        // Everything changed for the probe is put back before the hold on saved settings ends.
        asset.msaaSampleCount = msaaWas;
        // The final base switches ambient to Off and puts the game's strength of 2 back on every
        // HBAO component.
        Step("base", () =>
        {
            baseline();
            SetAmbient(Il2CppSLZ.Marrow.SaveData.SettingLevel.Off, h => h.SetAoIntensity(2f));
        });
        // Null entries are skipped, since a hidden renderer can be destroyed while the probe runs.
        foreach (var r in hidden) if (r != null) r.enabled = true;
        asset.renderScale = scaleWas;
        QualitySettings.vSyncCount = vsyncWas;
        Application.targetFrameRate = capWas;
        // The hold ends only after every direct change is undone, then Mode goes back and is
        // applied.
        holdSave.Dispose();
        RealView.Settings.Prefs.Mode.Value = saved;
        Step("mode back", () => engine.ApplyGraphicsMode(false));
        for (int i = 0; i < 30; i++) yield return null;
        Out(tag + " gfx probe done");
    }

    // Sets the game's ambient level, then hands every HBAO component it uses to tune.
    internal static void SetAmbient(Il2CppSLZ.Marrow.SaveData.SettingLevel level,
        Action<Il2CppHorizonBasedAmbientOcclusion.Universal.HBAO> tune)
    {
        // The level is set through the game first. A null tune only sets the level, and a missing
        // profile is skipped.
        Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SetHBAOVariables(level);
        foreach (var profile in new[] { Il2CppSLZ.Bonelab.SaveData.GraphicsManager.MainVolumeProfile,
                                        Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomVolumeProfile })
        {
            if (profile == null) continue;
            var comps = profile.components;
            for (int i = 0; i < comps.Count; i++)
            {
                var h = comps[i] != null ? comps[i].TryCast<Il2CppHorizonBasedAmbientOcclusion.Universal.HBAO>() : null;
                // Both profiles are walked in full, so every HBAO component in them gets the same
                // tuning.
                if (h != null && tune != null) tune(h);
            }
        }
    }

    /// <summary>
    /// Sorts a copy, so the caller's list keeps its order. An even count gives the upper middle:
    /// [3, 1, 2, 5] sorts to [1, 2, 3, 5] and index 2 gives 3. An empty list throws.
    /// </summary>
    internal static float Median(List<float> list)
    {
        var sorted = new List<float>(list);
        sorted.Sort();
        return sorted[sorted.Count / 2];
    }

    // Whether the HBAO render feature is active in the game's renderer.
    internal static bool HbaoFeatureActive()
    {
        var data = Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomRendererData;
        var features = data != null ? data.rendererFeatures : null;
        // A negative or out-of-range index returns false instead of throwing, which covers a
        // renderer that lacks the HBAO feature.
        int hbao = Il2CppSLZ.Bonelab.SaveData.GraphicsManager.HBAOFeature;
        return features != null && hbao >= 0 && hbao < features.Count && features[hbao] != null && features[hbao].isActive;
    }

    // The first HBAO component in the main or the custom volume profile.
    internal static Il2CppHorizonBasedAmbientOcclusion.Universal.HBAO GetHbao()
    {
        // The main profile is searched before the custom one, so when both hold HBAO the main
        // one's component is returned.
        foreach (var profile in new[] { Il2CppSLZ.Bonelab.SaveData.GraphicsManager.MainVolumeProfile,
                                        Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomVolumeProfile })
        {
            if (profile == null) continue;
            var comps = profile.components;
            for (int i = 0; i < comps.Count; i++)
            {
                var c = comps[i];
                var h = c != null ? c.TryCast<Il2CppHorizonBasedAmbientOcclusion.Universal.HBAO>() : null;
                if (h != null) return h;
            }
        }
        return null;
    }

    /// <summary>
    /// "?" when the game has no settings object, otherwise the saved HBAO level as text, used in
    /// the probe trail.
    /// </summary>
    internal static string GameSetting()
    {
        var s = GraphicsController.GameSettings;
        return s != null ? s.HBAO.ToString() : "?";
    }

    /// <summary>
    /// A holder that an iterator can fill and its caller can read after the enumeration, since
    /// iterators cannot have out parameters.
    /// </summary>
    sealed class Spawned { public GameObject Go; }

    /// <summary>
    /// Finds the instance this call spawned by comparing the pool's spawned list before and after.
    /// Go stays null when nothing new shows up within 30 s.
    /// </summary>
    static IEnumerable Spawn(string crate, Vector3 position, Spawned result)
    {
        // Instance IDs of the copies already out. When the pool doesn't exist yet, the set stays
        // empty and the first copy found counts as new.
        var known = new HashSet<int>();
        Step("pool before spawn", () =>
        {
            var list = FindPool(crate)?._spawned;
            for (int i = 0; list != null && i < list.Count; i++)
            {
                var p = list[i];
                if (p != null) known.Add(p.GetInstanceID());
            }
        });
        // SpawnCrate does not return the instance here, which is why the pool is polled below.
        Step("spawn", () => HelperMethods.SpawnCrate(crate, position, Quaternion.identity, Vector3.one, false, null, null));
        // Polled once a frame for up to 30 s on the mod's clock.
        float until = Clock.Now + 30f;
        while (result.Go == null && Clock.Now < until)
        {
            yield return null;
            try
            {
                // Errors while reading the pool are ignored and the read is tried again next
                // frame.
                var list = FindPool(crate)?._spawned;
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    var p = list[i];
                    if (p == null || known.Contains(p.GetInstanceID())) continue;
                    result.Go = p.gameObject;
                    break;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// True only for an object that still has a Poolee, is active in the hierarchy and whose entity
    /// is not despawned. A destroyed object or any exception counts as not out.
    /// </summary>
    static bool IsOut(GameObject go)
    {
        try
        {
            if (go == null) return false;
            var poolee = go.GetComponent<Poolee>();
            // A missing MarrowEntity makes IsDespawned throw, and the catch turns that into false.
            return poolee != null && go.activeInHierarchy && !EntityOf(go).IsDespawned;
        }
        catch { return false; }
    }

    /// <summary>
    /// Uses the main camera, the one tagged MainCamera, and falls back to the player's head. The
    /// direction returned is the view direction flattened onto the ground plane.
    /// </summary>
    static Vector3 Origin(out Vector3 forward)
    {
        forward = Vector3.forward;
        try
        {
            var camera = Camera.main;
            // The returned position is the head's, so items are placed relative to head height
            // plus the offsets the callers add.
            var head = camera != null ? camera.transform : Player.Head;
            if (head != null)
            {
                // Dropping the vertical part keeps items placed ahead at the same height when the
                // player looks up or down.
                var flat = head.forward;
                flat.y = 0f;
                // When looking almost straight up or down, the flat part is too short to
                // normalise: forward (0, 0.999, 0.045) gives a squared length of 0.002, so world
                // forward is kept.
                if (flat.sqrMagnitude > 0.01f) forward = flat.normalized;
                return head.position;
            }
        }
        catch { }
        Out("no head: using the world origin");
        return Vector3.zero;
    }

    /// <summary>
    /// The object's own MarrowEntity is preferred, then one in its children, inactive ones
    /// included. The result can be null.
    /// </summary>
    static MarrowEntity EntityOf(GameObject go)
    {
        var entity = go.GetComponent<MarrowEntity>();
        return entity != null ? entity : go.GetComponentInChildren<MarrowEntity>(true);
    }

    /// <summary>
    /// -1 for a missing list, so a log can tell missing from empty, and checks for == 0 fail on a
    /// missing list.
    /// </summary>
    static int Count<T>(Il2CppSystem.Collections.Generic.List<T> list) => list != null ? list.Count : -1;

    /// <summary>
    /// Never throws, so it can be passed as check detail even for a broken or missing pool.
    /// </summary>
    static string PoolState(Pool pool)
    {
        try
        {
            if (pool == null) return "no pool";
            return $"objects {Count(pool._objects)}, spawned {Count(pool._spawned)}, despawned {Count(pool._despawned)}, " +
                   $"template {pool._hasTemplateObject}/{pool._templateObject != null}, loading {pool._isTemplateLoading}";
        }
        catch (Exception e) { return "unreadable: " + e.Message; }
    }

    /// <summary>
    /// Linear search over the spawner's pools by exact barcode ID, returning the first match.
    /// Returns null while the spawner doesn't exist.
    /// </summary>
    static Pool FindPool(string barcode)
    {
        // The pools are registered with the asset spawner.
        var spawner = AssetSpawner._instance;
        if (spawner == null) return null;
        var pools = spawner._poolList;
        for (int i = 0; i < pools.Count; i++)
        {
            var candidate = pools[i];
            var crate = candidate?._crate;
            // Pools without a crate or barcode are skipped instead of throwing.
            if (crate != null && crate.Barcode != null && crate.Barcode.ID == barcode) return candidate;
        }
        return null;
    }

    // Renderers with a mesh, and how many of them lack a mesh, a material or a base texture.
    static string Visuals(GameObject go)
    {
        int renderers = 0, noMesh = 0, noMaterial = 0, noTexture = 0;
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            var skinned = r.TryCast<SkinnedMeshRenderer>();
            var filter = r.GetComponent<MeshFilter>();
            // Renderers with neither a skinned mesh nor a mesh filter, such as particle renderers,
            // are not counted.
            if (skinned == null && filter == null) continue;
            renderers++;
            if ((skinned != null ? skinned.sharedMesh : filter.sharedMesh) == null) noMesh++;
            var material = r.sharedMaterial;
            // The texture check applies only to materials that have a _BaseMap property.
            if (material == null) noMaterial++;
            else if (material.HasProperty("_BaseMap") && material.GetTexture("_BaseMap") == null) noTexture++;
        }
        return $"renderers {renderers}, missing {noMesh}/{noMaterial}/{noTexture} (mesh/material/texture)";
    }

    /// <summary>
    /// Totals copies out and spare over every pool. Null lists count as zero, and a missing pool
    /// list logs -1 pools.
    /// </summary>
    static void DumpSpawner()
    {
        var spawner = AssetSpawner._instance;
        if (spawner == null) { Out("spawner: none"); return; }
        var pools = spawner._poolList;
        int count = pools != null ? pools.Count : -1;
        int spawned = 0, spare = 0;
        for (int i = 0; i < count; i++)
        {
            var pool = pools[i];
            if (pool == null) continue;
            // Math.Max drops the -1 that Count returns for a missing list.
            spawned += Math.Max(0, Count(pool._spawned));
            spare += Math.Max(0, Count(pool._despawned));
        }
        Out($"spawner: {count} pools, {spawned} spawned, {spare} spare; camera {Camera.main != null}; rig {Player.RigManager != null}");
    }

    /// <summary>
    /// Logs the active URP asset and each camera's HDR, stereo and URP post-processing flags.
    /// Before the pipeline exists it logs only that fact.
    /// </summary>
    static void DumpGraphics()
    {
        var asset = UniversalRenderPipeline.asset;
        if (asset == null) { Out("graphics: no URP asset yet"); return; }
        var sb = new System.Text.StringBuilder();
        sb.Append($"URP asset '{asset.name}': renderScale {asset.renderScale:0.00}, msaa {asset.msaaSampleCount}, hdr {asset.supportsHDR}, ");
        sb.Append($"upscaling {asset.upscalingFilter}, lut {asset.colorGradingLutSize} {asset.colorGradingMode}, softShadows {asset.supportsSoftShadows}, ");
        sb.Append($"mainShadowRes {asset.mainLightShadowmapResolution}, shadowDistance {asset.shadowDistance:0}, cascades {asset.shadowCascadeCount}, ");
        sb.Append($"probeBlend {asset.reflectionProbeBlending}, probeBox {asset.reflectionProbeBoxProjection}");
        Out(sb.ToString());
        // Cameras without URP data are still listed, with "no URP data" in place of the
        // post-processing flags.
        foreach (var cam in Camera.allCameras)
        {
            if (cam == null) continue;
            var data = cam.GetComponent<UniversalAdditionalCameraData>();
            Out($"camera '{cam.name}': hdr {cam.allowHDR}, stereo {cam.stereoEnabled}, " +
                (data == null ? "no URP data" : $"post {data.renderPostProcessing}, dithering {data.dithering}, stopNaN {data.stopNaN}"));
        }
    }

    // Average frame time in ms over at least 1.5 seconds and 20 frames,
    // after 25 frames to settle.
    static IEnumerable Measure(float[] result)
    {
        // Twenty-five frames let a change take effect before timing starts.
        for (int i = 0; i < 25; i++) yield return null;
        float sum = 0f;
        int frames = 0;
        float until = Clock.Now + 1.5f;
        // Both limits have to be reached, so a slow frame rate still gives 20 samples and a fast
        // one still covers 1.5 s.
        while (Clock.Now < until || frames < 20)
        {
            yield return null;
            // Unscaled time, so a changed game time scale doesn't alter the measurement.
            sum += Time.unscaledDeltaTime;
            frames++;
        }
        // Average in ms: 90 frames that add up to 1.5 s give 1.5 / 90 × 1000 = 16.67. frames is at
        // least 20 here, so the division never divides by zero.
        result[0] = sum / frames * 1000f;
    }

    /// <summary>
    /// Main and additional light shadow settings from the given asset on one line.
    /// </summary>
    static string ShadowState(UniversalRenderPipelineAsset asset) =>
        $"main shadows {asset.supportsMainLightShadows} res {asset.mainLightShadowmapResolution} dist {asset.shadowDistance:0} cascades {asset.shadowCascadeCount} soft {asset.supportsSoftShadows} " +
        $"bias {asset.shadowDepthBias:0.00}/{asset.shadowNormalBias:0.00}; extra lights {asset.additionalLightsRenderingMode} max {asset.maxAdditionalLightsCount} shadows {asset.supportsAdditionalLightShadows} res {asset.additionalLightsShadowmapResolution}";

    /// <summary>
    /// SSR values plus the depth and opaque texture settings on one line.
    /// </summary>
    static string SsrState(UniversalRenderPipelineAsset asset) =>
        $"ssr {asset.enableSSR} steps {asset.maxSsrSteps} minMip {asset.ssrMinMip} hit {asset.ssrHitRadius:0.000} temporal {asset.ssrTemporalWeight:0.00}; " +
        $"depth {asset.supportsCameraDepthTexture} opaque {asset.supportsCameraOpaqueTexture} {asset.opaqueDownsampling}";

    /// <summary>
    /// Renderer features whose runtime type name contains Occlusion or HBAO, in any case, then the
    /// HBAO components of both profiles.
    /// </summary>
    static string AoState()
    {
        var sb = new System.Text.StringBuilder();
        // The ambient occlusion render features and whether they are active.
        var data = Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomRendererData;
        if (data == null) sb.Append("renderer data NULL; ");
        else
        {
            var features = data.rendererFeatures;
            int fc = features != null ? features.Count : 0;
            for (int i = 0; i < fc; i++)
            {
                var f = features[i];
                if (f == null) continue;
                string ftype = f.GetIl2CppType().Name;
                // The match is on the type name, not the feature's own name, so a renamed feature
                // asset is still found.
                if (ftype.IndexOf("Occlusion", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ftype.IndexOf("HBAO", StringComparison.OrdinalIgnoreCase) >= 0)
                    sb.Append($"[{i}] {ftype} active {f.isActive}; ");
            }
        }
        sb.Append(ComponentState(Il2CppSLZ.Bonelab.SaveData.GraphicsManager.MainVolumeProfile, "main", "HBAO"));
        sb.Append(ComponentState(Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomVolumeProfile, "custom", "HBAO"));
        return sb.ToString();
    }

    /// <summary>
    /// For each component whose type name contains match, lists its public instance fields with
    /// their values.
    /// </summary>
    static string ComponentState(VolumeProfile profile, string label, string match)
    {
        if (profile == null) return label + " profile NULL; ";
        var sb = new System.Text.StringBuilder();
        var comps = profile.components;
        int cc = comps != null ? comps.Count : 0;
        for (int i = 0; i < cc; i++)
        {
            var c = comps[i];
            if (c == null) continue;
            var t = c.GetIl2CppType();
            string name = t.Name;
            // The match ignores case, so "HBAO" also finds a type spelled differently in case.
            if (name.IndexOf(match, StringComparison.OrdinalIgnoreCase) < 0) continue;
            sb.Append($"{label}.{name} active {c.active}: ");
            // Fields are read through the runtime's own reflection, since the components belong to
            // the game's runtime types.
            var fields = t.GetFields(
                Il2CppSystem.Reflection.BindingFlags.Public
                | Il2CppSystem.Reflection.BindingFlags.Instance);
            foreach (var fi in fields)
            try
            {
                var v = fi.GetValue(c);
                string vs = v != null ? v.ToString() : "null";
                // Values whose text contains "(False)" are left out of the line. A field that
                // throws when read is skipped alone, so the others are still listed.
                if (vs.IndexOf("(False)", StringComparison.Ordinal) >= 0) continue;
                sb.Append(fi.Name).Append('=').Append(vs).Append(", ");
            }
            catch { }
            sb.Append("; ");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Logs what the game's graphics manager holds and what the scene contains: pipeline, profiles,
    /// feature indices, each renderer feature, each profile component, volumes, lights and
    /// reflection probes.
    /// </summary>
    static void DumpGfxStatics(string tag)
    {
        var sb = new System.Text.StringBuilder(tag + " gfx statics: ");
        var rd = Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomRendererData;
        sb.Append($"rendererData {(rd != null ? rd.name : "NULL")}, pipeline {(Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomPipelineAsset != null ? Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomPipelineAsset.name : "NULL")}, ");
        sb.Append($"mainVolume {(Il2CppSLZ.Bonelab.SaveData.GraphicsManager.MainSceneVolume != null ? Il2CppSLZ.Bonelab.SaveData.GraphicsManager.MainSceneVolume.name : "NULL")}, mainProfile {(Il2CppSLZ.Bonelab.SaveData.GraphicsManager.MainVolumeProfile != null ? Il2CppSLZ.Bonelab.SaveData.GraphicsManager.MainVolumeProfile.name : "NULL")}, ");
        sb.Append($"customProfile {(Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomVolumeProfile != null ? Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomVolumeProfile.name : "NULL")}, ");
        // The feature indices are logged as the game reports them, the same indices
        // HbaoFeatureActive and ExtrasState use to find the HBAO feature.
        sb.Append($"feature indices ssao {Il2CppSLZ.Bonelab.SaveData.GraphicsManager.SSAOFeature} bloom {Il2CppSLZ.Bonelab.SaveData.GraphicsManager.BloomFeature} hbao {Il2CppSLZ.Bonelab.SaveData.GraphicsManager.HBAOFeature} exposure {Il2CppSLZ.Bonelab.SaveData.GraphicsManager.AutoExposureFeature} vrs {Il2CppSLZ.Bonelab.SaveData.GraphicsManager.VRSRenderFeature}");
        Out(sb.ToString());
        if (rd != null)
        {
            var features = rd.rendererFeatures;
            int fc = features != null ? features.Count : 0;
            var featureLine = new System.Text.StringBuilder(tag + " renderer features: ");
            for (int i = 0; i < fc; i++)
            {
                var f = features[i];
                featureLine.Append(f == null ? $"[{i}] null; " : $"[{i}] {f.GetIl2CppType().Name} '{f.name}' active {f.isActive}; ");
            }
            Out(featureLine.ToString());
        }
        // Components that are switched off are marked "(off)" in the profile line.
        foreach (var (label, profile) in new[] { ("main", Il2CppSLZ.Bonelab.SaveData.GraphicsManager.MainVolumeProfile), ("custom", Il2CppSLZ.Bonelab.SaveData.GraphicsManager.CustomVolumeProfile) })
        {
            if (profile == null) continue;
            var comps = profile.components;
            int cc = comps != null ? comps.Count : 0;
            var profileLine = new System.Text.StringBuilder($"{tag} {label} profile '{profile.name}': ");
            for (int i = 0; i < cc; i++)
            {
                var c = comps[i];
                if (c == null) continue;
                profileLine.Append(c.GetIl2CppType().Name).Append(c.active ? "" : " (off)").Append(", ");
            }
            Out(profileLine.ToString());
        }
        int volumeCount = 0;
        // Finds only active loaded volumes, the well-known behaviour of FindObjectsOfType.
        var volumes = UnityEngine.Object.FindObjectsOfType<Volume>();
        var volumeLine = new System.Text.StringBuilder(tag + " scene volumes: ");
        foreach (var v in volumes)
        {
            if (v == null) continue;
            volumeCount++;
            // Only the first 12 volumes are listed, but the total counts all of them.
            if (volumeCount > 12) continue;
            volumeLine.Append($"'{v.name}' global {v.isGlobal} prio {v.priority:0} weight {v.weight:0.0} layer {v.gameObject.layer}; ");
        }
        Out(volumeLine.Append($"total {volumeCount}").ToString());
        int activeLights = 0;
        int shadowLights = 0;
        // Only enabled lights count, and any shadow type other than None counts as casting
        // shadows.
        foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
        {
            if (l == null || !l.enabled) continue;
            activeLights++;
            if (l.shadows != LightShadows.None) shadowLights++;
        }
        // The probe count includes every active reflection probe found, whether or not it is
        // enabled.
        int probes = UnityEngine.Object.FindObjectsOfType<ReflectionProbe>().Length;
        Out($"{tag} lights {activeLights} (casting shadows {shadowLights}), reflection probes {probes}");
    }
}
