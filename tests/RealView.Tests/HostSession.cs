using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using Host;
using Il2CppSLZ.Bonelab.SaveData;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SceneStreaming;
using MelonLoader;

namespace RealView.Tests;

/// <summary>
/// The host example run in-process in a game folder of its own, with the stand-ins' static state
/// fresh, so a test plays the game as a person does at the prompt and reads what came back.
/// </summary>
internal sealed class HostSession : IDisposable
{
    /// <summary>
    /// Current directory and Console.Out are process-wide. They are put back in Dispose, and the
    /// "host" collection keeps such tests from running in parallel.
    /// </summary>
    private readonly string _previousFolder = Directory.GetCurrentDirectory();
    private readonly TextWriter _previousOut = Console.Out;
    private readonly StringWriter _out = new();
    private bool _quit;

    /// <param name="mods">Mod assemblies already loaded (a test's own "other mod"), handed to the loader after Mods/.</param>
    public HostSession(string? folder = null, params System.Reflection.Assembly[] mods)
    {
        // Without a folder a new temp one is made. Passing an earlier session's folder plays a
        // second start with its saved preferences.
        Folder = folder ?? Directory.CreateTempSubdirectory("realview-").FullName;
        Directory.SetCurrentDirectory(Folder);
        Console.SetOut(_out);
        // Statics must be cleared before the host starts, or a previous session's mods, menus,
        // hooks and objects would still be present.
        FreshGame();
        Host = new GameHost();
        Host.Start(mods);
    }

    public string Folder { get; }

    public GameHost Host { get; }

    public Engine Engine => Engine.Instance!;

    /// <summary>Everything printed so far.</summary>
    public string Output => _out.ToString();

    /// <summary>Runs prompt commands, a frame after each, and returns what they printed.</summary>
    public string Run(params string[] commands)
    {
        // Only text printed after this point is returned; Output keeps the whole history.
        int from = _out.GetStringBuilder().Length;
        foreach (var command in commands)
        {
            Host.Execute(command);
            Host.Frame();
        }
        return _out.GetStringBuilder().ToString(from, _out.GetStringBuilder().Length - from);
    }

    public void Quit()
    {
        // Quit may be called by a test and again from Dispose; the host is quit once only.
        if (_quit) return;
        _quit = true;
        Host.Quit();
    }

    public void Dispose()
    {
        Quit();
        Console.SetOut(_previousOut);
        Directory.SetCurrentDirectory(_previousFolder);
    }

    private static void FreshGame()
    {
        MelonBase.UnregisterAll();
        MelonCoroutines.StopAll();
        MelonPreferences.ResetForTests();
        Menu.Reset();
        Hooking.Reset();
        GraphicsManager.Reset();
        AssetSpawner._instance = null;
        SceneStreamer.Levels.Clear();
        SceneStreamer.Session = null;
        UnityEngine.Object.DestroyAll();
        // The self-test runs once a game, so its file's keys and its counts live in statics.
        var statics = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        ((Dictionary<string, string>)typeof(RealView.Game.SelfTest).GetField("Config", statics)!.GetValue(null)!).Clear();
        typeof(RealView.Game.SelfTest).GetField("_passed", statics)!.SetValue(null, 0);
        typeof(RealView.Game.SelfTest).GetField("_failed", statics)!.SetValue(null, 0);
    }
}
