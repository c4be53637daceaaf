/*
 * Runs the game's frames at a fixed pace, hands each frame to the mods through MelonLoader's
 * events, and turns typed lines into player and menu actions. Start subscribes to the quit and
 * load requests, loads the mods, sets up the game and plays the first level load to its end before
 * it returns. Each Frame waits out the rest of its cost, moves the clock, runs the mods' updates,
 * then takes at most one step of a pending level load once its yielded delay has passed. RunPrompt
 * reads input on a background thread and runs at most one command a frame, none while a load is
 * going. Quit ends the mods and drops the event subscriptions.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppHorizonBasedAmbientOcclusion.Universal;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Bonelab.SaveData;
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
    /// <summary>
    /// Clock time in seconds at which the previous frame's wait ended; both the next frame's due
    /// time and its delta are counted from it.
    /// </summary>
    private double _lastFrame;
    /// <summary>
    /// The level load in progress, or null; each float it yields is the number of seconds to wait
    /// before its next step.
    /// </summary>
    private IEnumerator<float>? _load;
    /// <summary>
    /// Clock time in seconds at which the load's next step may run; zero lets the first step run on
    /// the next frame.
    /// </summary>
    private double _loadStepAt;
    /// <summary>
    /// Set by the quit command, by the game's quit request or by Quit; it ends Wait and RunPrompt.
    /// </summary>
    private bool _quit;

    /// <summary>How long each frame takes, in ms; one 90 Hz frame unless the player sets another.</summary>
    public double FrameCostMs { get; set; } = 1000.0 / 90.0;

    public bool Loading => _load != null;

    public IReadOnlyList<MelonBase> Melons => _loader.Melons;

    /// <summary>The loader loads the mods (and any mod assemblies handed over), the game starts and loads its first level.</summary>
    public void Start(params System.Reflection.Assembly[] mods)
    {
        // Subscribed before the mods initialise, so a quit or load request raised during their
        // initialisation already reaches the host.
        Application.QuitRequested += OnQuitRequested;
        SceneStreamer.LoadRequested += OnLoadRequested;
        _loader.LoadAll(Directory.GetCurrentDirectory(), mods);
        _game.SetUp();
        // Raised after SetUp, so the mods get it with the rig, the graphics settings and the
        // crates already in place.
        Hooking.RaiseMarrowGameStarted();
        // The level the game starts in is up quickly; a level the player loads has its loading screen.
        _load = _game.LoadLevel(_game.Levels[0], loadingScreenSeconds: 0.45f).GetEnumerator();
        while (Loading) Frame();
    }

    private void OnQuitRequested() => _quit = true;

    /// <summary>
    /// Only a barcode found among the game's levels starts a load; an unknown one is ignored, and
    /// an unknown or absent loading-screen barcode leaves the game's own loading screen.
    /// </summary>
    private void OnLoadRequested(Il2CppSLZ.Marrow.Warehouse.Barcode barcode, Il2CppSLZ.Marrow.Warehouse.Barcode? loadLevel)
    {
        var level = _game.FindLevel(barcode.ID);
        if (level != null) BeginLoad(level, loadLevel == null ? null : _game.FindLevel(loadLevel.ID));
    }

    public void BeginLoad(Il2CppSLZ.Marrow.Warehouse.LevelCrate level, Il2CppSLZ.Marrow.Warehouse.LevelCrate? loadScreen = null)
    {
        // Replaces any load still in progress; the old enumerator is dropped where it stands, so
        // its remaining steps do not run.
        _load = _game.LoadLevel(level, loadScreen).GetEnumerator();
        // Reset so the new load's first step runs on the very next frame, whatever the old load
        // had scheduled.
        _loadStepAt = 0;
    }

    /// <summary>One frame: wait out its cost, move the clock, then the loader's and the engine's updates.</summary>
    public void Frame()
    {
        // At the default 90 Hz, FrameCostMs is about 11.11, so a frame is due 0.0111 s after the
        // previous one.
        double due = _lastFrame + FrameCostMs / 1000.0;
        double now = _clock.Elapsed.TotalSeconds;
        // Sleeps only when more than 2 ms remain and wakes 1 ms early, then spins to the due time;
        // with 8 ms left it sleeps 7 ms and spins the last one. If the previous frame overran, due
        // has passed and no wait happens.
        if (due - now > 0.002) Thread.Sleep(TimeSpan.FromSeconds(due - now - 0.001));
        while ((now = _clock.Elapsed.TotalSeconds) < due) Thread.SpinWait(50);
        // The delta is the real time since the previous frame, so a late frame advances the clock
        // by more than FrameCostMs.
        Time.Advance((float)(now - _lastFrame));
        // The clock's seconds drive the head's sway, so the sway keeps real-time pace whatever the
        // frame cost.
        _game.Sway(now);
        // Each XR display subsystem is told of the frame after Time.Advance, so it reads this
        // frame's delta.
        foreach (var display in SubsystemManager.Instances.OfType<UnityEngine.XR.XRDisplaySubsystem>())
            display.FrameDelivered(Time.unscaledDeltaTime);
        // Taken before the updates below run, so their own cost counts against the next frame's
        // budget: if they take 3 ms, the next frame waits only about 8 ms.
        _lastFrame = now;

        // One fixed update per frame, whatever the delta, then the update, the script loop, the
        // coroutines, the late update and the GUI, in that order.
        MelonEvents.OnFixedUpdate.Invoke();
        MelonEvents.OnUpdate.Invoke();
        ScriptLoop.RunFrame();
        MelonCoroutines.Step();
        MelonEvents.OnLateUpdate.Invoke();
        MelonEvents.OnGUI.Invoke();

        // The load steps after the mods' updates, so in the frame where a step runs the mods still
        // saw the state before it.
        if (_load != null && now >= _loadStepAt)
        {
            // MoveNext runs the load up to its next yield; a yield of 0.2 puts the next step at
            // the first frame at least 0.2 s later, about 18 frames at 90 Hz. Once the load is
            // done, Loading turns false.
            if (_load.MoveNext()) _loadStepAt = now + _load.Current;
            else _load = null;
        }
    }

    /// <summary>Frames for this many seconds of real time.</summary>
    public void Wait(double seconds)
    {
        // Measured in real time, not frames: a one-second wait at 90 Hz is about 90 frames, fewer
        // if each frame costs more.
        double until = _clock.Elapsed.TotalSeconds + seconds;
        while (!_quit && _clock.Elapsed.TotalSeconds < until) Frame();
    }

    /// <summary>Takes commands while the frames run; the end of the input quits.</summary>
    public void RunPrompt(TextReader input)
    {
        // Lines come in on a separate thread, so a ReadLine that blocks never stalls the frames;
        // being a background thread it does not keep the process alive.
        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            string? line;
            while ((line = input.ReadLine()) != null) lines.Add(line);
            // Marks the end of the input, so the loop can tell a drained queue from one still
            // waiting for lines.
            lines.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();
        Console.WriteLine("Ready. Type 'help' for the commands.");
        while (!_quit)
        {
            Frame();
            // Commands stay queued while a level loads, and the frames keep running so the load
            // goes on.
            if (Loading) continue;
            // At most one command is taken a frame; once the input has ended and the queue is
            // empty, the loop stops and quits.
            if (lines.TryTake(out var command)) Try(command);
            else if (lines.IsCompleted) break;
        }
        Quit();
    }

    public void Quit()
    {
        // The mods get OnApplicationQuit, their preferences are saved and they are deinitialised
        // before the host unsubscribes.
        _loader.Quit();
        _quit = true;
        Application.QuitRequested -= OnQuitRequested;
        SceneStreamer.LoadRequested -= OnLoadRequested;
        Console.WriteLine("[Game] Quit.");
    }

    // A mistyped value is the player's slip, not the game's end.
    private void Try(string command)
    {
        // Only parse and argument failures become a message; any other exception leaves the
        // prompt.
        try { Execute(command); }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            Console.WriteLine("Could not do that: " + ex.Message);
        }
    }

    /// <summary>One command of the prompt; false when it quits.</summary>
    public bool Execute(string line)
    {
        // Splits into the verb and the rest at the first space: "set Render Scale 1.5" gives "set"
        // and "Render Scale 1.5".
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines starting with '#' are skipped without an echo.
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
            case "holster": Holster(rest); break;
            case "load": Load(rest); break;
            // Parsed with the invariant culture, so "12.5" reads the same on any system.
            case "cost": FrameCostMs = double.Parse(rest, CultureInfo.InvariantCulture); break;
            case "turn": Turn(float.Parse(rest, CultureInfo.InvariantCulture)); break;
            case "wait": Wait(double.Parse(rest, CultureInfo.InvariantCulture)); break;
            case "picture": Picture(); break;
            case "hud": ShowHud(); break;
            case "game": GameGraphics(rest); break;
            // Only sets the flag; RunPrompt's loop sees it after the frame and calls Quit.
            case "quit": _quit = true; return false;
            default: Console.WriteLine("Unknown command; type 'help'."); break;
        }
        return true;
    }

    public const string Help =
        "show | open <page> | back | press <element> | set <element> <value> | yes | no\n" +
        "spawn <crate> [<meters>] | hold <left|right> <item|nothing> | holster <item|nothing> | load <level> | cost <ms> | turn <degrees> | wait <seconds> | hud\n" +
        "game [<GraphicsManager method> [<value>]] | picture | quit";

    private static void Show()
    {
        var page = Menu.CurrentPage;
        Console.WriteLine($"== {page.Name} ==");
        foreach (var element in page.Elements)
        {
            // A value element shows its value after a colon, a page link shows " >", and any other
            // element shows only its name.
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
        // Each segment is looked for on the menu's current page as it stands after the previous
        // link was pressed, then on the root page; the first segment not found stops with a
        // message and no listing.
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

    /// <summary>
    /// An exact match of the names without tags wins; otherwise the first element whose name starts
    /// with the typed words, so "Tool" finds "Tools" unless an element named "Tool" exists.
    /// </summary>
    private static Element? FindIn(Page page, string name)
        => page.Elements.FirstOrDefault(e => Same(e.ElementName, name))
           ?? page.Elements.FirstOrDefault(e => Plain(e.ElementName).StartsWith(Plain(name), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Both sides lose their tags before the comparison, which ignores case.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(Plain(a), Plain(b), StringComparison.OrdinalIgnoreCase);

    // Element names may carry rich-text colour tags; the player types the words.
    private static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]+>", "").Trim();

    private static void Press(string path)
    {
        // The part before the last '/' is opened first: "RealView/Tools/Reset" opens
        // "RealView/Tools" and then looks for "Reset"; with no '/' the whole path is the element's
        // name.
        int cut = path.LastIndexOf('/');
        if (cut > 0) Open(path[..cut]);
        switch (Find(path[(cut + 1)..]))
        {
            case FunctionElement f: f.Press(); break;
            case PageLinkElement link: link.Press(); Show(); break;
            // An enum moves to its next value and a bool flips; each prints the new value.
            case EnumElement e: e.Next(); Console.WriteLine($"  {Plain(e.ElementName)}: {e.Value}"); break;
            case BoolElement b: b.Choose(!b.Value); Console.WriteLine($"  {Plain(b.ElementName)}: {(b.Value ? "On" : "Off")}"); break;
            default: Console.WriteLine($"No element '{path}' here."); break;
        }
    }

    private static void Set(string text)
    {
        // The value is the last word, so element names may hold spaces: "Render Scale 1.5" gives
        // the name "Render Scale" and the value "1.5".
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
            // Only "on", "true" or "yes" in any case turn a bool on; any other word turns it off.
            case BoolElement b: b.Choose(value.ToLowerInvariant() is "on" or "true" or "yes"); Console.WriteLine($"  {Plain(b.ElementName)}: {(b.Value ? "On" : "Off")}"); break;
            case EnumElement e: e.Choose(value); Console.WriteLine($"  {Plain(e.ElementName)}: {e.Value}"); break;
            default: Console.WriteLine($"No value element '{name}' here."); break;
        }
    }

    private static void Answer(bool yes)
    {
        if (Menu.PendingDialog == null) Console.WriteLine("No dialog is open.");
        else Menu.AnswerDialog(yes);
    }

    // A crate is spawned in front of the player, 1.5 m away or as far as asked (the spawn gun's aim).
    private void Spawn(string text)
    {
        int cut = text.LastIndexOf(' ');
        float meters = 1.5f;
        // "Pistol 3" spawns 3 m away; in "Null Body" the last word is no number, so the whole text
        // names the crate.
        bool far = cut > 0 && float.TryParse(text[(cut + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out meters);
        string name = far ? text[..cut].Trim() : text;
        // A failed TryParse leaves meters at zero, so the default is set again.
        if (!far) meters = 1.5f;
        var crate = _game.FindCrate(name);
        if (crate == null)
        {
            Console.WriteLine($"No crate '{name}'. Crates: {string.Join(", ", _game.Crates.Select(c => c.Title))}");
            return;
        }
        var head = _game.Head;
        var forward = head.forward;
        forward.y = 0;
        // Forward is made level, so looking up or down does not move the crate up or down; it
        // lands 0.7 m below the head, 1.0 m up with the head at rest.
        var at = head.position + forward.normalized * meters - Vector3.up * 0.7f;
        HelperMethods.SpawnCrate(crate.Barcode.ID, at, Quaternion.identity, Vector3.one, false,
            go => Console.WriteLine($"[Game] Spawned {go.name} at {at}"), null);
    }

    // The player picks up the nearest copy of an item, or lets go.
    private static void Hold(string text)
    {
        var words = text.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // Only "left" picks the left hand; any other first word means the right hand, and a
        // missing item means "nothing".
        var hand = words.Length > 0 && words[0] == "left" ? Player.LeftHand : Player.RightHand;
        string item = words.Length > 1 ? words[1] : "nothing";
        if (item == "nothing")
        {
            hand.m_CurrentAttachedGO = null;
            Console.WriteLine("[Game] The hand is empty.");
            return;
        }
        // Of every pooled object with the item's name, the one nearest the hand is taken; squared
        // distances give the same order without a square root.
        var held = Object.FindObjectsOfType<Il2CppSLZ.Marrow.Pool.Poolee>()
            .Where(p => Same(p.gameObject.name, item))
            .OrderBy(p => (p.transform.position - hand.transform.position).sqrMagnitude)
            .FirstOrDefault();
        // When nothing matches, the hand keeps what it held.
        if (held != null) hand.m_CurrentAttachedGO = held.gameObject;
        Console.WriteLine(held == null ? $"[Game] No '{item}' to hold." : $"[Game] Holding {held.gameObject.name}.");
    }

    // The game's own graphics code: its menu buttons (e.g. IncreaseRenderScale) or another of the
    // GraphicsManager's public methods, called as the game calls them; then what the renderer runs with.
    private static void GameGraphics(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0)
        {
            // The method is found by its name in any case and by a parameter count equal to the
            // words after it; special names, such as property accessors, are left out.
            var method = typeof(GraphicsManager).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => !m.IsSpecialName && m.GetParameters().Length == words.Length - 1
                                     && string.Equals(m.Name, words[0], StringComparison.OrdinalIgnoreCase));
            if (method == null)
            {
                Console.WriteLine($"No GraphicsManager method '{text}'.");
                return;
            }
            // Enum arguments are read by name in any case, others converted with the invariant
            // culture: "game SetShadows medium" would pass the enum value Medium.
            var args = method.GetParameters().Select((p, i) => p.ParameterType.IsEnum
                ? Enum.Parse(p.ParameterType, words[i + 1], true)
                : Convert.ChangeType(words[i + 1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            Console.WriteLine($"[Game] GraphicsManager.{method.Name}({string.Join(", ", args)})");
            method.Invoke(null, args);
        }
        var a = GraphicsManager.CustomPipelineAsset;
        var s = GraphicsManager.graphicsSettings;
        var hbao = GraphicsManager.MainVolumeProfile?.components.OfType<HBAO>().FirstOrDefault();
        // A negative feature index counts as off, without touching the renderer's feature list.
        bool FeatureOn(int i) => i >= 0 && GraphicsManager.CustomRendererData.rendererFeatures[i].isActive;
        var inv = CultureInfo.InvariantCulture;
        // Textures with more than one mip level are grouped by their mip bias, printed as e.g. "0
        // on 3" for three textures at bias 0.
        var biases = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Texture2D>()).OfType<Texture2D>()
            .Where(t => t.mipmapCount > 1).GroupBy(t => t.mipMapBias)
            .Select(g => $"{g.Key.ToString("0.##", inv)} on {g.Count()}");
        // Built with the invariant culture, so decimals always print with a point.
        Console.WriteLine("[Game] Renderer: " + string.Create(inv,
            $"render scale {a.renderScale:0.00}, MSAA {a.msaaSampleCount}, post AA {GraphicsManager.ActivePostAA}, " +
            $"shadows {(a.supportsMainLightShadows ? a.mainLightShadowmapResolution + " px" : "off")} to {a.shadowDistance:0} m in {a.shadowCascadeCount} cascades, " +
            $"ambient occlusion {(FeatureOn(GraphicsManager.HBAOFeature) ? $"on ({hbao?.GetQuality()})" : "off")} at strength {hbao?.GetAoIntensity():0.##}, " +
            $"reflections {(a.enableSSR ? a.maxSsrSteps + " steps" : "off")}, volumetrics {GraphicsManager.ActiveVolumetrics}, " +
            $"bloom {(FeatureOn(GraphicsManager.BloomFeature) ? "on" : "off")}, LOD bias {QualitySettings.lodBias:0.00}, " +
            $"foveation {GraphicsManager.ActiveFoveation}, anisotropic {QualitySettings.anisotropicFiltering}, " +
            $"texture mip bias {string.Join(", ", biases)}"));
        Console.WriteLine("[Game] Saved settings: " + string.Create(inv,
            $"render scale {s.RenderScale}, MSAA {s.MSAA}, SMAA {s.SMAA}, shadows {s.Shadows}, cascades {s.ShadowCascade}, " +
            $"HBAO {s.HBAO}, SSR {s.SSR}, volumetrics {s.Volumetrics}, bloom {s.Bloom}, LOD bias {s.LODBias}, foveation {s.FoveatedPresetSetting}"));
    }

    // What the player sees floating in front of them: each text label that is shown (RealView's
    // HUD), where it is from the eyes and how big, and its text without the colour tags.
    private void ShowHud()
    {
        var head = _game.Head;
        // Only labels active in the hierarchy count as shown.
        var labels = Object.FindObjectsOfType<Il2CppTMPro.TextMeshPro>().Where(t => t.gameObject.activeInHierarchy).ToList();
        if (labels.Count == 0) Console.WriteLine("[Game] No HUD in view.");
        foreach (var label in labels)
        {
            var at = label.transform.position;
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"[Game] {label.gameObject.name} at {at}, {(at - head.position).magnitude:0.00} m from the eyes, text size {label.fontSize:0.###}:"));
            foreach (var line in Plain(label.text).Split('\n')) Console.WriteLine("  | " + line);
        }
    }

    // The player holsters the nearest copy of a gun not already in a hand or a holster, in the first
    // empty holster; "nothing" empties the holsters.
    private static void Holster(string item)
    {
        // The holsters are the receivers of the rig's body slots, in the rig's order.
        var slots = Player.RigManager.inventory.bodySlots.Select(s => s.inventorySlotReceiver).ToList();
        if (item == "nothing" || item == "")
        {
            foreach (var slot in slots) slot._slottedWeapon = null;
            Console.WriteLine("[Game] The holsters are empty.");
            return;
        }
        // The first empty holster in that order takes the weapon.
        var free = slots.FirstOrDefault(s => s._slottedWeapon == null);
        // A weapon already in a holster or in either hand is passed over; of the rest with the
        // item's name, the one nearest the head is taken.
        var weapon = Object.FindObjectsOfType<Il2CppSLZ.Marrow.WeaponSlot>()
            .Where(w => Same(w.gameObject.name, item)
                        && slots.All(s => s._slottedWeapon != w)
                        && Player.LeftHand.m_CurrentAttachedGO != w.gameObject
                        && Player.RightHand.m_CurrentAttachedGO != w.gameObject)
            .OrderBy(w => (w.transform.position - Player.Head.position).sqrMagnitude)
            .FirstOrDefault();
        // A full set of holsters is reported before a missing weapon.
        if (free == null) Console.WriteLine("[Game] Every holster is full.");
        else if (weapon == null) Console.WriteLine($"[Game] No '{item}' that fits a holster.");
        else
        {
            free._slottedWeapon = weapon;
            Console.WriteLine($"[Game] {weapon.gameObject.name} is in the {free.gameObject.name}.");
        }
    }

    // What the picture gets from the volumes and the upscaler: each enabled volume the camera blends
    // (lowest priority first) with the values its components override, then the upscaling filter.
    private static void Picture()
    {
        var inv = CultureInfo.InvariantCulture;
        // Floats print with at most two decimals; any other value prints as it is.
        static string Value(object? v) => v is float f ? f.ToString("0.##", CultureInfo.InvariantCulture) : $"{v}";
        foreach (var volume in Object.FindObjectsOfType<UnityEngine.Rendering.Volume>().Where(v => v.enabled).OrderBy(v => v.priority))
        {
            // A component's overrides are found by reflection: public fields holding a volume
            // parameter whose override is on, each with its "value" property; active components
            // with no override are left out.
            var components = volume.sharedProfile.components.Where(c => c.active)
                .Select(c => (c.GetType().Name, Values: c.GetType().GetFields()
                    .Select(f => (f.Name, Parameter: f.GetValue(c) as UnityEngine.Rendering.VolumeParameter))
                    .Where(x => x.Parameter is { overrideState: true })
                    .Select(x => x.Name + " " + Value(x.Parameter!.GetType().GetProperty("value")!.GetValue(x.Parameter))).ToList()))
                .Where(c => c.Values.Count > 0)
                .Select(c => c.Name + " " + string.Join(", ", c.Values));
            Console.WriteLine(string.Create(inv, $"[Game] Volume {volume.name}, priority {volume.priority}, weight {volume.weight:0.##}: {string.Join(" · ", components)}"));
        }
        var asset = UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset;
        Console.WriteLine(string.Create(inv, $"[Game] Upscaling {asset.upscalingFilter}, FSR sharpness {asset.fsrSharpness:0.##}{(asset.fsrOverrideSharpness ? " (overridden)" : "")}"));
    }

    private void Load(string name)
    {
        // A level loaded by name always streams the game's own loading screen first.
        var level = _game.FindLevel(name);
        if (level == null) Console.WriteLine($"No level '{name}'. Levels: {string.Join(", ", _game.Levels.Select(l => l.Title))}");
        else BeginLoad(level);
    }

    private void Turn(float degrees)
    {
        var head = _game.Head;
        // The yaw is multiplied on the left, so it turns about the world's vertical axis from the
        // current heading: two turns of 90 degrees equal one of 180.
        head.rotation = Quaternion.Euler(0, degrees, 0) * head.rotation;
        Console.WriteLine($"[Game] Looking along {head.forward}");
    }
}
