using System.Reflection;
using MelonLoader;

namespace Host;

/// <summary>
/// MelonLoader's part: finds each mod by its [MelonInfo], creates and registers it, and calls its
/// lifetime methods in the loader's order.
/// </summary>
public sealed class Loader
{
    private readonly List<MelonBase> _melons = new();

    public IReadOnlyList<MelonBase> Melons => _melons;

    /// <summary>
    /// RealView.dll from beside the host, then every Mods/*.dll of the game folder, then any mod
    /// assemblies already loaded that the caller hands over (a test's own "other mod").
    /// </summary>
    public void LoadAll(string gameFolder, params Assembly[] loaded)
    {
        var files = new List<string> { Path.Combine(AppContext.BaseDirectory, "RealView.dll") };
        var mods = Path.Combine(gameFolder, "Mods");
        if (Directory.Exists(mods)) files.AddRange(Directory.GetFiles(mods, "*.dll").OrderBy(f => f));
        foreach (var assembly in files.Select(Assembly.LoadFrom).Concat(loaded))
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null)
            {
                Console.WriteLine($"[MelonLoader] {Path.GetFileName(assembly.Location)} has no [MelonInfo]; skipped.");
                continue;
            }
            var melon = (MelonBase)Activator.CreateInstance(info.SystemType)!;
            MelonBase.Register(melon, assembly, info);
            _melons.Add(melon);
            Console.WriteLine($"[MelonLoader] Loaded {info.Name} {info.Version} by {info.Author}");
        }
        foreach (var melon in _melons) melon.OnInitializeMelon();
        foreach (var melon in _melons) melon.OnLateInitializeMelon();
    }

    public void Quit()
    {
        foreach (var melon in _melons) melon.OnApplicationQuit();
        MelonPreferences.Save();
        foreach (var melon in _melons) melon.OnDeinitializeMelon();
    }
}
