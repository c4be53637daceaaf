/*
 * Times mod code by wrapping it in a Harmony prefix and postfix pair. Start collects targets from
 * Targets, gives each method handle a ledger id and queues them. Tick must then be called every
 * frame: it applies up to 12 patches per call, and once the queue is empty it resets the ledger,
 * clears log counts, hooks MelonLoader's log callbacks and sets Running. Prefix and Postfix share
 * a per-thread TimingStack and the Ids map, and they record only while Running. Stop removes every
 * patch made under this Harmony id, and WriteReport turns the ledger's rankings into a text file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Logging;
using RealView.Core;

namespace RealView.Game;

/// <summary>
/// Stutter hunting by timing mod code in the game: the callbacks mods register with MelonLoader
/// (OnUpdate, OnFixedUpdate, OnLateUpdate, OnGUI) and, in deep mode, every method a mod has
/// patched with Harmony plus every MonoBehaviour's own Update, LateUpdate and FixedUpdate in
/// mod assemblies. The timing prefix runs first and the postfix last, so the measurement wraps
/// other mods' patches as well. Unpatching removes all of it.
/// </summary>
internal static class LagFinder
{
    /// <summary>
    /// Stop's UnpatchSelf removes the patches owned by this id, so all timing patches must be
    /// applied through this instance.
    /// </summary>
    private static readonly Harmony Harmony = new("Evteno.RealView.LagFinder");

    /// <summary>
    /// Passes Stopwatch ticks per millisecond, the same units as the raw timestamps Postfix feeds
    /// the ledger; a Frequency of 10,000,000 gives 10,000.
    /// </summary>
    public static readonly LagLedger Ledger = new LagLedger(Stopwatch.Frequency / 1000.0);

    /// <summary>Method handle to ledger id, swapped in whole when a pass starts.</summary>
    private static volatile Dictionary<nint, int> Ids = new();

    /// <summary>Log lines by mod section, counted from MelonLoader's own Msg/Warning/Error callbacks.</summary>
    private static readonly Dictionary<string, int> LogCounts = new();

    /// <summary>
    /// In deep mode these names are looked up as parameterless instance methods declared on each
    /// MonoBehaviour type.
    /// </summary>
    private static readonly string[] MonoMessages = { "Update", "LateUpdate", "FixedUpdate" };

    /// <summary>
    /// Batch size for Tick; for example, 300 targets take 25 Tick calls before measuring starts.
    /// </summary>
    private const int PatchesPerFrame = 12;

    /// <summary>
    /// Null when no patching is pending, and Tick does nothing while it is null.
    /// </summary>
    private static List<(MethodBase Method, string Mod, string Site)>? _queue;

    private static int _queueIndex;
    private static int _patched;

    /// <summary>
    /// Created on the first Start and reused by later passes.
    /// </summary>
    private static HarmonyMethod _prefix = null!;
    private static HarmonyMethod _postfix = null!;

    /// <summary>
    /// Each thread gets its own stack, so nesting on one thread never mixes with another. It is
    /// created lazily in Prefix because a ThreadStatic initializer would run on one thread only.
    /// </summary>
    [ThreadStatic]
    private static TimingStack? _stack;

    private static Dictionary<Assembly, string> _modNames = null!;
    private static float _startedAt;

    /// <summary>
    /// True from Start until Stop, covering both patching and measuring.
    /// </summary>
    public static bool Active { get; private set; }
    /// <summary>
    /// True only after every queued patch has been attempted.
    /// </summary>
    public static bool Running { get; private set; }
    public static bool Deep { get; private set; }
    public static int PatchedCount => _patched;
    public static int PendingCount => _queue != null ? _queue.Count - _queueIndex : 0;

    /// <summary>Seconds the current pass has been measuring so far.</summary>
    public static float Seconds => Running ? Clock.Now - _startedAt : 0f;

    /// <summary>
    /// Start a timing pass: collect the targets and queue them. The patches go on in batches
    /// from Tick, a few per frame, and measuring begins once all of them are in place.
    /// </summary>
    public static int Start(bool deep)
    {
        // Clears the previous pass's patches and log hooks before new targets are collected; Stop
        // returns at once when nothing is active.
        Stop();
        Deep = deep;
        _modNames = BuildModNames();
        // Priority First puts the timer ahead of other prefixes and Last puts it after other
        // postfixes, so other mods' patch code falls inside the measured span.
        _prefix ??= new HarmonyMethod(typeof(LagFinder).GetMethod("Prefix", BindingFlags.Static | BindingFlags.NonPublic)!)
        {
            priority = Priority.First
        };
        _postfix ??= new HarmonyMethod(typeof(LagFinder).GetMethod("Postfix", BindingFlags.Static | BindingFlags.NonPublic)!)
        {
            priority = Priority.Last
        };

        Ledger.Reset();

        var ids = new Dictionary<nint, int>();
        var queue = new List<(MethodBase Method, string Mod, string Site)>();

        foreach (var (method, mod, site) in Targets(deep))
        {
            nint handle;
            // Methods whose handle cannot be read are skipped.
            try { handle = method.MethodHandle.Value; } catch { continue; }
            // The same method can come up more than once. Only the first mod and site label is
            // kept, so it is patched and counted once.
            if (ids.ContainsKey(handle)) continue;
            ids[handle] = Ledger.Register(mod, site);
            queue.Add((method, mod, site));
        }

        // The map is built completely before it is assigned, so Prefix on another thread sees
        // either the old map or the whole new one.
        Ids = ids;
        _queue = queue;
        _queueIndex = 0;
        _patched = 0;
        Active = true;
        // Stays false while patches go on, so calls timed during patching are not recorded.
        Running = false;
        Log.Msg($"Lag Finder starting ({(deep ? "deep" : "quick")}): {queue.Count} mod callbacks to time.");
        return queue.Count;
    }

    public static void Tick()
    {
        if (_queue == null) return;
        var end = Math.Min(_queue.Count, _queueIndex + PatchesPerFrame);
        while (_queueIndex < end)
        {
            var (method, mod, site) = _queue[_queueIndex];
            try
            {
                // A failing target gets one warning per site, and the index still advances, so it
                // is never retried.
                Harmony.Patch(method, prefix: _prefix, postfix: _postfix);
                _patched++;
            }
            catch (Exception ex)
            {
                Log.WarnOnce("lag-" + site, $"Lag Finder skipped {mod}: {site} ({ex.GetType().Name})");
            }
            _queueIndex++;
        }
        // Patches are still pending, so measuring starts on a later Tick.
        if (_queueIndex < _queue.Count) return;

        // Everything is patched: start measuring from a clean ledger.
        _queue = null;
        // Reset again so the pass starts from zero frames and totals.
        Ledger.Reset();
        lock (LogCounts) LogCounts.Clear();
        HookModLogs(true);
        // Seconds is measured from here.
        _startedAt = Clock.Now;
        Running = true;
        Log.Msg($"Lag Finder measuring: {_patched} mod callbacks timed.");
    }

    public static void Stop()
    {
        if (!Active) return;
        _queue = null;
        Running = false;
        // Soft logs an unpatch failure once and lets the rest of Stop run.
        Log.Soft("Lag Finder stop", () => Harmony.UnpatchSelf());
        // An empty map makes any timing prefix still attached skip recording.
        Ids = new();
        HookModLogs(false);
        Active = false;
        Log.Msg("Lag Finder stopped; its timing patches are removed.");
    }

    public static void EndFrame()
    {
        // Frames are counted only while measuring, so per-frame averages cover the measured span.
        if (Running) Ledger.EndFrame();
    }

    // ---------------------------------------------------------------- report

    public static float LogLinesPerSecond(string mod)
    {
        // Divides by at least one second: 30 lines after 0.5 s reports 30/s, not 60/s.
        float span = Math.Max(1f, Seconds);
        lock (LogCounts)
            return LogCounts.TryGetValue(mod, out int lines) ? lines / span : 0f;
    }

    public static string WriteReport(string directory)
    {
        Directory.CreateDirectory(directory);
        // The name has one-second resolution, so two reports in the same second write to the same
        // file.
        string path = Path.Combine(directory, $"LagReport_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
        var sb = new StringBuilder();
        sb.AppendLine($"RealView Lag Finder report - {DateTime.Now}");
        sb.AppendLine($"Mode: {(Deep ? "deep" : "quick")}, measured {Seconds:0} s over {Ledger.Frames} frames, {_patched} callbacks timed.");
        sb.AppendLine("Times are milliseconds of main-thread work per frame (exclusive of nested measured calls).");
        sb.AppendLine("Only what mods do inside their update loops/patches is measured, not the cost of objects they spawn.");
        sb.AppendLine();
        foreach (ModLag row in Ledger.RankMods())
        {
            sb.AppendLine(
                $"{row.Mod,-32} avg {row.AverageMs,7:0.000} ms  recent {row.RecentMs,7:0.000}  peak {row.PeakMs,7:0.00}  " +
                $"calls/frame {row.CallsPerFrame,7:0.0}  alloc {row.AllocKbPerFrame,7:0.0} KB/frame  logs {LogLinesPerSecond(row.Mod),5:0.0}/s");
            // Lists at most the eight top-ranked sites per mod.
            foreach (SiteLag site in Ledger.RankSites(row.Mod).Take(8))
                sb.AppendLine($"    {site.Site,-60} {site.AverageMs,7:0.000} ms  {site.CallsPerFrame,7:0.0} calls  {site.AllocKbPerFrame,7:0.0} KB");
        }
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    // ---------------------------------------------------------------- patches

    /// <summary>Measurement payload, handed from Prefix to Postfix through Harmony's __state.</summary>
    private struct Probe
    {
        public int Id;
        public int Token;
        public long Alloc;
    }

    /// <summary>
    /// Harmony passes the out parameter to Postfix as __state. An Id of -1 tells Postfix that
    /// nothing was started.
    /// </summary>
    private static void Prefix(MethodBase __originalMethod, out Probe __state)
    {
        __state = default;
        // Methods outside the current map are skipped, such as patches that remain while not
        // Running or after a new map was published.
        if (!Running || __originalMethod == null || !Ids.TryGetValue(__originalMethod.MethodHandle.Value, out int id))
        {
            __state.Id = -1;
            return;
        }
        _stack ??= new TimingStack();
        __state.Id = id;
        __state.Alloc = GC.GetAllocatedBytesForCurrentThread();
        // The token is handed back to Pop to close this entry, and Pop returns the time that
        // excludes nested measured calls.
        __state.Token = _stack.Push(Stopwatch.GetTimestamp());
    }

    private static void Postfix(Probe __state)
    {
        // Also guards threads where no Prefix ever created a stack.
        if (__state.Id < 0 || _stack == null) return;
        long exclusiveTicks = _stack.Pop(__state.Token, Stopwatch.GetTimestamp());
        // The allocation delta covers the whole call, nested measured calls included, unlike the
        // exclusive time.
        Ledger.Add(__state.Id, exclusiveTicks, GC.GetAllocatedBytesForCurrentThread() - __state.Alloc);
    }

    /// <summary>
    /// Everything worth timing: the callbacks mods register with MelonLoader (OnUpdate and
    /// friends) and, in deep mode, every method a mod has patched with Harmony and every
    /// MonoBehaviour's own Update/LateUpdate/FixedUpdate in a mod assembly.
    /// </summary>
    private static IEnumerable<(MethodBase Method, string Mod, string Site)> Targets(bool deep)
    {
        Assembly own = typeof(LagFinder).Assembly;
        Assembly loader = typeof(MelonBase).Assembly;
        Assembly harmony = typeof(Harmony).Assembly;

        // Counts only registered melon assemblies, leaving out RealView itself, MelonLoader and
        // Harmony.
        bool IsMod(Assembly? assembly) =>
            assembly != null && assembly != own && assembly != loader && assembly != harmony && _modNames.ContainsKey(assembly);

        var events = new[]
        {
            ("OnUpdate", MelonEvents.OnUpdate),
            ("OnFixedUpdate", MelonEvents.OnFixedUpdate),
            ("OnLateUpdate", MelonEvents.OnLateUpdate),
            ("OnGUI", MelonEvents.OnGUI)
        };
        foreach (var (name, melonEvent) in events)
        {
            MelonEventBase<LemonAction>.MelonEventSubscriber[] subscribers;
            // An event whose subscribers cannot be read is skipped entirely.
            try { subscribers = melonEvent.GetSubscribers(); } catch { continue; }
            foreach (var subscriber in subscribers)
            {
                MethodInfo? method = subscriber?.del?.Method;
                if (method == null || method.DeclaringType == null) continue;
                Assembly assembly = method.DeclaringType.Assembly;
                // Open generic method definitions are skipped.
                if (!IsMod(assembly) || method.IsGenericMethodDefinition) continue;
                // A mod's override named like the event is labelled "OnUpdate". Any other handler
                // is labelled, for example, "OnUpdate: Foo.Handle".
                string site = method.Name == name ? name : $"{name}: {TypeName(method.DeclaringType)}.{method.Name}";
                yield return (method, _modNames[assembly], site);
            }
        }

        // Quick mode stops at the MelonLoader callbacks.
        if (!deep) yield break;

        List<MethodBase> patched;
        try { patched = HarmonyLib.Harmony.GetAllPatchedMethods().ToList(); }
        catch { patched = new List<MethodBase>(); }

        foreach (MethodBase original in patched)
        {
            Patches? info;
            try { info = HarmonyLib.Harmony.GetPatchInfo(original); } catch { continue; }
            if (info == null) continue;
            var kinds = new[]
            {
                ("prefix", info.Prefixes),
                ("postfix", info.Postfixes),
                ("finalizer", info.Finalizers)
            };
            foreach (var (kind, patches) in kinds)
            {
                foreach (Patch patch in patches)
                {
                    MethodInfo? method = patch.PatchMethod;
                    if (method == null || method.DeclaringType == null || method.IsGenericMethodDefinition) continue;
                    Assembly assembly = method.DeclaringType.Assembly;
                    if (!IsMod(assembly)) continue;
                    // The timed method is the mod's patch method and is charged to that mod, while
                    // the site names the original method it patches.
                    yield return (method, _modNames[assembly], $"Patch {kind}: {TypeName(original.DeclaringType)}.{original.Name}");
                }
            }
        }

        foreach (Assembly assembly in _modNames.Keys.Where(IsMod))
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray()!; }
            catch { continue; }
            foreach (Type type in types)
            {
                // Only concrete, non-generic MonoBehaviour types can receive these messages.
                if (type.IsAbstract || type.IsGenericTypeDefinition || !typeof(UnityEngine.MonoBehaviour).IsAssignableFrom(type)) continue;
                foreach (string message in MonoMessages)
                {
                    MethodInfo? method;
                    try
                    {
                        // DeclaredOnly finds a base class's Update on the base type itself, so an
                        // inherited method is not yielded once per subclass.
                        method = type.GetMethod(message,
                            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                            null, Type.EmptyTypes, null);
                    }
                    catch { continue; }
                    if (method == null) continue;
                    yield return (method, _modNames[assembly], TypeName(type) + "." + message);
                }
            }
        }
    }

    /// <summary>Each registered mod's assembly with its display name.</summary>
    private static Dictionary<Assembly, string> BuildModNames()
    {
        var names = new Dictionary<Assembly, string>();
        foreach (MelonBase melon in MelonBase.RegisteredMelons)
        {
            try
            {
                Assembly? assembly = melon.MelonAssembly?.Assembly;
                if (assembly != null && !names.ContainsKey(assembly))
                    names[assembly] = melon.Info?.Name ?? assembly.GetName().Name!;
            }
            catch
            {
            }
        }
        return names;
    }

    // ---------------------------------------------------------------- log volume

    /// <summary>MelonLoader logs each mod's output under the mod's own section name.</summary>
    private static void HookModLogs(bool on)
    {
        // Stops the handlers from being added or removed twice.
        if (on == _logHooked) return;
        if (on)
        {
            MelonLogger.MsgDrawingCallbackHandler += OnModMsg;
            MelonLogger.WarningCallbackHandler += OnModLine;
            MelonLogger.ErrorCallbackHandler += OnModLine;
        }
        else
        {
            MelonLogger.MsgDrawingCallbackHandler -= OnModMsg;
            MelonLogger.WarningCallbackHandler -= OnModLine;
            MelonLogger.ErrorCallbackHandler -= OnModLine;
        }
        _logHooked = on;
    }

    /// <summary>
    /// Tracks whether the three log handlers are currently subscribed.
    /// </summary>
    private static bool _logHooked;

    private static void OnModMsg(ColorARGB nameColor, ColorARGB textColor, string section, string text) => OnModLine(section, text);

    private static void OnModLine(string section, string text)
    {
        // Lines without a section are not counted. The lock is shared with LogLinesPerSecond and
        // the Clear in Tick.
        if (string.IsNullOrEmpty(section)) return;
        lock (LogCounts)
            LogCounts[section] = LogCounts.TryGetValue(section, out int n) ? n + 1 : 1;
    }

    private static string TypeName(Type? t)
    {
        // A null type is shown as "?".
        if (t == null) return "?";
        string name = t.Name;
        // compiler-generated nested types (<OnUpdate>d__44) read better as their declaring type
        if (name.StartsWith("<", StringComparison.Ordinal) && t.DeclaringType != null) name = t.DeclaringType.Name;
        return name;
    }
}
