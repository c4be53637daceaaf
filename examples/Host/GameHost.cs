using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.SceneStreaming;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host;

/// <summary>
/// Runs the game's frames at real pace with the mod loaded, and plays the player at a typed prompt.
/// </summary>
public sealed class GameHost
{
    private readonly Loader _loader = new();
    private readonly Game _game = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _lastFrame;
    private IEnumerator<float>? _load;
    private double _loadStepAt;
    private bool _quit;

    /// <summary>How long each frame takes, in ms; one 90 Hz frame unless the player sets another.</summary>
    public double FrameCostMs { get; set; } = 1000.0 / 90.0;

    public bool Loading => _load != null;

    public IReadOnlyList<MelonBase> Melons => _loader.Melons;

    /// <summary>The loader loads the mods, the game starts and loads its first level.</summary>
    public void Start()
    {
        Application.QuitRequested += OnQuitRequested;
        SceneStreamer.LoadRequested += OnLoadRequested;
        _loader.LoadAll(Directory.GetCurrentDirectory());
        _game.SetUp();
        Hooking.RaiseMarrowGameStarted();
        BeginLoad(_game.Levels[0]);
        while (Loading) Frame();
    }

    private void OnQuitRequested() => _quit = true;

    private void OnLoadRequested(Il2CppSLZ.Marrow.Warehouse.Barcode barcode)
    {
        var level = _game.FindLevel(barcode.ID);
        if (level != null) BeginLoad(level);
    }

    public void BeginLoad(Il2CppSLZ.Marrow.Warehouse.LevelCrate level)
    {
        _load = _game.LoadLevel(level).GetEnumerator();
        _loadStepAt = 0;
    }

    /// <summary>One frame: wait out its cost, move the clock, then the loader's and the engine's updates.</summary>
    public void Frame()
    {
        double due = _lastFrame + FrameCostMs / 1000.0;
        double now = _clock.Elapsed.TotalSeconds;
        if (due - now > 0.002) Thread.Sleep(TimeSpan.FromSeconds(due - now - 0.001));
        while ((now = _clock.Elapsed.TotalSeconds) < due) Thread.SpinWait(50);
        Time.Advance((float)(now - _lastFrame));
        _lastFrame = now;

        MelonEvents.OnFixedUpdate.Invoke();
        MelonEvents.OnUpdate.Invoke();
        ScriptLoop.RunFrame();
        MelonCoroutines.Step();
        MelonEvents.OnLateUpdate.Invoke();
        MelonEvents.OnGUI.Invoke();

        if (_load != null && now >= _loadStepAt)
        {
            if (_load.MoveNext()) _loadStepAt = now + _load.Current;
            else _load = null;
        }
    }

    /// <summary>Frames for this many seconds of real time.</summary>
    public void Wait(double seconds)
    {
        double until = _clock.Elapsed.TotalSeconds + seconds;
        while (!_quit && _clock.Elapsed.TotalSeconds < until) Frame();
    }

    /// <summary>Takes commands while the frames run; the end of the input quits.</summary>
    public void RunPrompt(TextReader input)
    {
        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string? line;
            while ((line = input.ReadLine()) != null) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();
        Console.WriteLine("Ready. Type 'help' for the commands.");
        while (!_quit)
        {
            Frame();
            if (Loading) continue;
            if (lines.TryTake(out var command)) Try(command);
            else if (lines.IsCompleted) break;
        }
        Quit();
    }

    public void Quit()
    {
        _loader.Quit();
        _quit = true;
        Application.QuitRequested -= OnQuitRequested;
        SceneStreamer.LoadRequested -= OnLoadRequested;
        Console.WriteLine("[Game] Quit.");
    }

    // A mistyped value is the player's slip, not the game's end.
    private void Try(string command)
    {
        try { Execute(command); }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            Console.WriteLine("Could not do that: " + ex.Message);
        }
    }

    /// <summary>One command of the prompt; false when it quits.</summary>
    public bool Execute(string line)
    {
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith('#')) return true;
        string verb = words[0].ToLowerInvariant();
        string rest = words.Length > 1 ? words[1].Trim() : "";
        Console.WriteLine("> " + line.Trim());
        switch (verb)
        {
            case "help": Console.WriteLine(Help); break;
            case "show": Show(); break;
            case "open": Open(rest); break;
            case "back": Menu.GoBack(); Show(); break;
            case "press": Press(rest); break;
            case "set": Set(rest); break;
            case "yes": case "no": Answer(verb == "yes"); break;
            case "spawn": Spawn(rest); break;
            case "hold": Hold(rest); break;
            case "load": Load(rest); break;
            case "cost": FrameCostMs = double.Parse(rest, CultureInfo.InvariantCulture); break;
            case "turn": Turn(float.Parse(rest, CultureInfo.InvariantCulture)); break;
            case "wait": Wait(double.Parse(rest, CultureInfo.InvariantCulture)); break;
            case "quit": _quit = true; return false;
            default: Console.WriteLine("Unknown command; type 'help'."); break;
        }
        return true;
    }

    public const string Help =
        "show | open <page> | back | press <element> | set <element> <value> | yes | no\n" +
        "spawn <crate> | hold <left|right> <item|nothing> | load <level> | cost <ms> | turn <degrees> | wait <seconds> | quit";

    private static void Show()
    {
        var page = Menu.CurrentPage;
        Console.WriteLine($"== {page.Name} ==");
        foreach (var element in page.Elements)
        {
            string value = element switch
            {
                IntElement i => $": {i.Value}",
                FloatElement f => $": {f.Value.ToString("0.###", CultureInfo.InvariantCulture)}",
                BoolElement b => $": {(b.Value ? "On" : "Off")}",
                EnumElement e => $": {e.Value}",
                PageLinkElement => " >",
                _ => "",
            };
            Console.WriteLine($"  {element.ElementName}{value}");
        }
        if (Menu.PendingDialog is { } dialog) Console.WriteLine($"  [dialog] {dialog.Title}: {dialog.Message} (yes/no)");
    }

    // A page is opened by its path from the current page, e.g. "RealView/Tools", or from the root.
    private static void Open(string path)
    {
        foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var link = Find(name) as PageLinkElement ?? FindIn(Page.Root, name) as PageLinkElement;
            if (link == null)
            {
                Console.WriteLine($"No page '{name}' here.");
                return;
            }
            link.Press();
        }
        Show();
    }

    private static Element? Find(string name) => FindIn(Menu.CurrentPage, name);

    private static Element? FindIn(Page page, string name)
        => page.Elements.FirstOrDefault(e => Same(e.ElementName, name))
           ?? page.Elements.FirstOrDefault(e => Plain(e.ElementName).StartsWith(Plain(name), StringComparison.OrdinalIgnoreCase));

    private static bool Same(string a, string b) => string.Equals(Plain(a), Plain(b), StringComparison.OrdinalIgnoreCase);

    // Element names may carry rich-text colour tags; the player types the words.
    private static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]+>", "").Trim();

    private static void Press(string path)
    {
        int cut = path.LastIndexOf('/');
        if (cut > 0) Open(path[..cut]);
        switch (Find(path[(cut + 1)..]))
        {
            case FunctionElement f: f.Press(); break;
            case PageLinkElement link: link.Press(); Show(); break;
            case EnumElement e: e.Next(); Console.WriteLine($"  {Plain(e.ElementName)}: {e.Value}"); break;
            case BoolElement b: b.Choose(!b.Value); Console.WriteLine($"  {Plain(b.ElementName)}: {(b.Value ? "On" : "Off")}"); break;
            default: Console.WriteLine($"No element '{path}' here."); break;
        }
    }

    private static void Set(string text)
    {
        int cut = text.LastIndexOf(' ');
        if (cut < 0)
        {
            Console.WriteLine("set <element> <value>");
            return;
        }
        string name = text[..cut], value = text[(cut + 1)..];
        var inv = CultureInfo.InvariantCulture;
        switch (Find(name))
        {
            case IntElement i: i.Choose(int.Parse(value, inv)); Console.WriteLine($"  {Plain(i.ElementName)}: {i.Value}"); break;
            case FloatElement f: f.Choose(float.Parse(value, inv)); Console.WriteLine($"  {Plain(f.ElementName)}: {f.Value.ToString(inv)}"); break;
            case BoolElement b: b.Choose(value is "on" or "true" or "yes" or "On"); Console.WriteLine($"  {Plain(b.ElementName)}: {(b.Value ? "On" : "Off")}"); break;
            case EnumElement e: e.Choose(value); Console.WriteLine($"  {Plain(e.ElementName)}: {e.Value}"); break;
            default: Console.WriteLine($"No value element '{name}' here."); break;
        }
    }

    private static void Answer(bool yes)
    {
        if (Menu.PendingDialog == null) Console.WriteLine("No dialog is open.");
        else Menu.AnswerDialog(yes);
    }

    private void Spawn(string name)
    {
        var crate = _game.FindCrate(name);
        if (crate == null)
        {
            Console.WriteLine($"No crate '{name}'. Crates: {string.Join(", ", _game.Crates.Select(c => c.Title))}");
            return;
        }
        var head = _game.Head;
        var forward = head.forward;
        forward.y = 0;
        var at = head.position + forward.normalized * 1.5f - Vector3.up * 0.7f;
        HelperMethods.SpawnCrate(crate.Barcode.ID, at, Quaternion.identity, Vector3.one, false,
            go => Console.WriteLine($"[Game] Spawned {go.name} at {at}"), null);
    }

    // The player picks up the nearest copy of an item, or lets go.
    private static void Hold(string text)
    {
        var words = text.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var hand = words.Length > 0 && words[0] == "left" ? Player.LeftHand : Player.RightHand;
        string item = words.Length > 1 ? words[1] : "nothing";
        if (item == "nothing")
        {
            hand.m_CurrentAttachedGO = null;
            Console.WriteLine("[Game] The hand is empty.");
            return;
        }
        var held = Object.FindObjectsOfType<Il2CppSLZ.Marrow.Pool.Poolee>()
            .Where(p => Same(p.gameObject.name, item))
            .OrderBy(p => (p.transform.position - hand.transform.position).sqrMagnitude)
            .FirstOrDefault();
        hand.m_CurrentAttachedGO = held?.gameObject;
        Console.WriteLine(held == null ? $"[Game] No '{item}' to hold." : $"[Game] Holding {held.gameObject.name}.");
    }

    private void Load(string name)
    {
        var level = _game.FindLevel(name);
        if (level == null) Console.WriteLine($"No level '{name}'. Levels: {string.Join(", ", _game.Levels.Select(l => l.Title))}");
        else BeginLoad(level);
    }

    private void Turn(float degrees)
    {
        var head = _game.Head;
        head.rotation = Quaternion.Euler(0, degrees, 0) * head.rotation;
        Console.WriteLine($"[Game] Looking along {head.forward}");
    }
}
