using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using RealView.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RealView.Game;

/// <summary>
/// One broken script, as the diagnostics panel sees it: the script, what it is attached to, and the
/// last error it raised.
/// </summary>
internal sealed class BrokenScript
{
    public string Script;
    public string Object;
    public string Error;
    public string Site;
    public long Errors;
    public bool SwitchedOff;
    public bool Protected;
    public Behaviour? Behaviour;
}

/// <summary>
/// Finds scripts that throw on every frame, so their log spam can be stopped.
///
/// Every exception log is passed through <see cref="OnException"/>, so a steady per-frame stream
/// of errors from the same object is a faulty script.
///
/// The defaults are deliberately safe. Detection runs, and the report shows what was found, but
/// nothing is switched off unless asked. The objects the player owns, or the game owns, are never
/// switched off at all, whatever the setting says, because one of them can be the rig they are
/// standing on.
/// </summary>
internal static class ScriptGuard
{
    private const float GapReset = 0.5f;
    private const float MinDuration = 1f;
    private const int MaxTracked = 512;

    private static readonly object Lock = new();
    private static readonly Dictionary<nint, Streak> Streaks = [];
    private static readonly System.Collections.Concurrent.ConcurrentQueue<(UnityEngine.Object context, string message, string? stack)> Flagged = new();

    private static readonly Dictionary<nint, BrokenScript> Found = [];
    private static readonly List<BrokenScript> FoundList = [];

    private static bool _enabled;
    private static bool _switchOff;
    private static int _threshold = 90;

    private sealed class Streak
    {
        public float First;
        public float Last;
        public int Count;
        public bool Flagged;
    }

    /// <summary>
    /// Raised once per broken script, on the main thread, so the panel can be told without the
    /// log-delivery hook ever building UI.
    /// </summary>
    public static event Action<string>? Notify;

    public static IReadOnlyList<BrokenScript> Scripts => FoundList;
    public static bool Enabled => _enabled;
    public static int SwitchedOffCount
    {
        get
        {
            int n = 0;
            foreach (BrokenScript f in FoundList) { if (f.SwitchedOff) n++; }
            return n;
        }
    }

    public static void Configure(bool enabled, bool switchOff, int threshold)
    {
        lock (Lock)
        {
            if (enabled && !_enabled) { Streaks.Clear(); } // start counting fresh, not from stale evidence
            _enabled = enabled;
            _switchOff = switchOff;
            // The threshold is never below 10.
            _threshold = Math.Max(10, threshold);
        }
    }

    /// <summary>
    /// Called from the exception-log hook, per log, so it has to be cheap and must not allocate in
    /// the common case. Returns true when the message should be swallowed.
    /// </summary>
    public static bool OnException(Il2CppSystem.Exception exception, UnityEngine.Object? context, string message)
    {
        if (!_enabled || context == null) return false;

        nint key = context.Pointer;
        float now = Clock.Now;
        bool flaggedNow = false;
        bool suppress;

        lock (Lock)
        {
            if (!Streaks.TryGetValue(key, out Streak? streak))
            {
                // Clearing also drops Flagged marks, so a flagged object may log and be flagged
                // again. Handle's Found check absorbs the repeat.
                if (Streaks.Count >= MaxTracked) Streaks.Clear(); // bounded
                streak = new Streak { First = now };
                Streaks[key] = streak;
            }
            // A gap of more than half a second since the last error restarts the streak, so only a
            // near-continuous stream can be flagged. A new entry also resets here, since its Last
            // starts at zero.
            if (now - streak.Last > GapReset) { streak.First = now; streak.Count = 0; }
            streak.Last = now;
            streak.Count++;

            // This is read before flagging, so the log that trips the threshold is still shown,
            // and swallowing starts with the next one.
            suppress = streak.Flagged;
            // A script is flagged only once both conditions hold: at least _threshold errors (90
            // by default), spread over at least one second. This keeps a short burst of many
            // errors in one frame from counting.
            if (!streak.Flagged && streak.Count >= _threshold && now - streak.First >= MinDuration)
            {
                streak.Flagged = true;
                flaggedNow = true;
            }
        }

        if (suppress)
        {
            // Kept counting past the point of flagging, so the report shows how hot it runs.
            lock (Lock)
            {
                // Errors raised between flagging and ProcessQueue are not added, because the entry
                // only exists once Handle has run.
                if (Found.TryGetValue(key, out BrokenScript? found)) found.Errors++;
            }
        }

        if (flaggedNow)
        {
            string? stack = null;
            // Reading the stack can throw. A null stack makes Site fall back to the script name.
            try { stack = exception?.StackTrace; } catch { }
            Flagged.Enqueue((context, message, stack));
        }
        return suppress;
    }

    /// <summary>Main thread. Builds the diagnostics rows and acts on the faulty scripts.</summary>
    public static void ProcessQueue()
    {
        while (Flagged.TryDequeue(out (UnityEngine.Object context, string message, string? stack) item))
        {
            try { Handle(item.context, item.message, item.stack); }
            catch (Exception e) { Log.WarnOnce("guard-handle", "Broken Script Guard: " + e.Message); }
        }
    }

    private static void Handle(UnityEngine.Object context, string message, string? stack)
    {
        Behaviour? behaviour = context.TryCast<Behaviour>();
        Component? component = context.TryCast<Component>();
        string script = context.GetIl2CppType().Name;
        string where = component != null ? PathOf(component.transform) : context.name;

        var found = new BrokenScript
        {
            Script = script,
            Object = where,
            Error = Trim(message),
            Site = ThrowSiteTracker.ParseMessageFrame(stack) ?? ThrowSiteTracker.ParseTopFrame(stack) ?? script,
            Errors = _threshold,
            Behaviour = behaviour,
            Protected = component != null && IsProtected(component),
        };

        lock (Lock)
        {
            // The same object can be queued twice, after a streak reset or a restore. Only the
            // first report is kept.
            if (Found.ContainsKey(context.Pointer)) return;
            Found[context.Pointer] = found;
        }
        FoundList.Add(found);

        // A behaviour that is already disabled is not marked SwitchedOff, so RestoreSwitchedOff
        // will not turn it on.
        if (_switchOff && behaviour != null && !found.Protected && behaviour.enabled)
        {
            behaviour.enabled = false;
            found.SwitchedOff = true;
            Log.Warn($"Broken Script Guard: switched off {script} on '{where}' - it threw every frame ({found.Error}).");
            Notify?.Invoke("Switched off broken " + script + " on " + Shorten(where, 24));
            return;
        }

        // Deliberately not switched off. Tell the player, once, that the noise has stopped.
        Log.Warn($"Broken Script Guard: {script} on '{where}' throws every frame ({found.Error}). "
                 + (found.Protected ? "It belongs to the player or the game, so it is left running; its errors are no longer logged." : "Its errors are no longer logged."));
        Notify?.Invoke("Found broken " + script + " on " + Shorten(where, 24));
    }

    /// <summary>
    /// Is this component part of something the player or the game relies on staying up? Those are
    /// never switched off, even with the setting on.
    /// </summary>
    private static bool IsProtected(Component component)
    {
        try
        {
            Transform root = component.transform.root;
            RigManager rig = BoneLib.Player.RigManager;
            if (rig != null && root == rig.transform.root) return true;

            Scene scene = component.gameObject.scene;
            if (scene.name == "DontDestroyOnLoad") return true;   // the game's persistent systems live here
        }
        catch { return true; } // when there is any doubt, do not switch it off
        return false;
    }

    /// <summary>Switches anything this guard turned off back on.</summary>
    public static int RestoreSwitchedOff()
    {
        int n = 0;
        foreach (BrokenScript f in FoundList)
        {
            if (!f.SwitchedOff) continue;
            try { if (f.Behaviour != null) { f.Behaviour.enabled = true; n++; } } catch { }
            f.SwitchedOff = false;
        }
        // Restored scripts start counting again. If they still throw, they are logged until they
        // reach the threshold. Their entries stay in Found, so they are not switched off a second
        // time.
        lock (Lock) { Streaks.Clear(); }
        return n;
    }

    private static string PathOf(Transform t)
    {
        if (t == null) return "?";
        Transform root = t.root;
        // The path holds only two levels, root and leaf, for example "Rig/Hand".
        return root != null && root != t ? root.name + "/" + t.name : t.name;
    }

    private static string Trim(string s)
    {
        string first = (s ?? "").Split('\n')[0];
        return Shorten(first, 120);
    }

    /// <summary>
    /// The result is at most max characters. For example, 130 characters become 119 plus "…", which
    /// makes 120.
    /// </summary>
    private static string Shorten(string s, int max) => s.Length > max ? s[..(max - 1)] + "…" : s;
}
