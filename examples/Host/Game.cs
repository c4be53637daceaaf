using BoneLib;
using Il2CppHorizonBasedAmbientOcclusion.Universal;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab.SaveData;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SaveData;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace Host;

/// <summary>
/// BONELAB's part: the state the game has when it starts (saved graphics, renderer, volumes, the
/// player's rig), its crates and levels, and a level load played out over frames.
/// </summary>
public sealed class Game
{
    // The crates SelfTest.cs names, and a magazine, as the game's warehouse would hold them.
    public readonly SpawnableCrate[] Crates =
    {
        new("c1534c5a-fcfc-4f43-8fb0-d29531393131", "Pistol", CrateKind.Gun),
        new("c1534c5a-6441-40aa-a070-909542617365", "Barrel", CrateKind.Prop),
        new("c1534c5a-3fd8-4d50-9eaf-0695466f7264", "Null Body", CrateKind.Npc),
        new("host.crate.magazine", "Pistol Magazine", CrateKind.Magazine),
    };

    public readonly LevelCrate[] Levels =
    {
        new("host.level.hub", "Hub"),
        new("host.level.range", "Range"),
        new("host.level.museum", "Museum"),
    };

    // The game's own loading screen, streamed before a level when no other is asked for.
    public readonly LevelCrate LoadingScreen = new("host.level.loading", "Loading Screen");

    private readonly List<GameObject> _levelObjects = new();

    public Transform Head => Player.Head;

    private static readonly Vector3 HeadRest = new(0, 1.7f, 0);

    /// <summary>
    /// A player wearing the headset never holds their head quite still: a few millimetres of sway,
    /// which is how the game (and the mod) tell a player from a headset lying on the desk.
    /// </summary>
    public void Sway(double seconds)
    {
        Head.position = HeadRest + new Vector3(0.004f * (float)Math.Sin(seconds * 2.1), 0.003f * (float)Math.Sin(seconds * 1.3), 0);
    }

    /// <summary>Sets up what BONELAB holds once it has started, with the player's saved graphics.</summary>
    public void SetUp()
    {
        var saved = new GraphicsSettings
        {
            GraphicsQuality = GraphicsQuality.Medium,
            RenderScale = 100,
            MSAA = 2,
            SMAA = SettingLevel.Low,
            Shadows = SettingLevel.Medium,
            ShadowCascade = 2,
            HBAO = SettingLevel.Low,
            SSR = SettingLevel.Off,
            Volumetrics = SettingLevel.Low,
            Bloom = SettingLevel.Medium,
            LODBias = 100,
            FoveatedPresetSetting = FoveatedPresets.Off,
        };
        GraphicsManager.graphicsSettings = saved;
        DataManager.Settings = new PlayerSettings { GraphicsSettings = saved };

        // The game's shadows reach 25 m (RealView's Far Shadows raise it to 50 m).
        var asset = new UniversalRenderPipelineAsset { name = "BONELAB URP Asset", shadowDistance = 25f };
        UniversalRenderPipeline.asset = asset;
        GraphicsManager.CustomPipelineAsset = asset;

        var renderer = new UniversalRendererData { name = "BONELAB Renderer" };
        string[] features = { "HBAO", "SSAO", "Bloom", "AutoExposure", "VRS" };
        foreach (var feature in features) renderer.rendererFeatures.Add(new ScriptableRendererFeature { name = feature });
        GraphicsManager.CustomRendererData = renderer;
        GraphicsManager.HBAOFeature = 0;
        GraphicsManager.SSAOFeature = 1;
        GraphicsManager.BloomFeature = 2;
        GraphicsManager.AutoExposureFeature = 3;
        GraphicsManager.VRSRenderFeature = 4;

        GraphicsManager.MainVolumeProfile = Profile("Main Volume Profile");
        GraphicsManager.CustomVolumeProfile = Profile("Custom Volume Profile");
        var volumeObject = new GameObject("Main Scene Volume");
        Object.DontDestroyOnLoad(volumeObject);
        var volume = volumeObject.AddComponent<Volume>();
        volume.isGlobal = true;
        volume.sharedProfile = GraphicsManager.MainVolumeProfile;
        GraphicsManager.MainSceneVolume = volume;

        TMP_Settings.defaultFontAsset = new TMP_FontAsset("LiberationSans SDF");
        QualitySettings.anisotropicFiltering = AnisotropicFiltering.Enable;
        BuildRig();
        GraphicsManager.RefreshQualitySettings();

        foreach (var crate in Crates) AssetSpawner.Register(crate);
        SceneStreamer.Levels.AddRange(Levels);
    }

    private static VolumeProfile Profile(string name)
    {
        var profile = new VolumeProfile { name = name };
        profile.Add<HBAO>();
        return profile;
    }

    private static void BuildRig()
    {
        var rigObject = new GameObject("[RigManager (Blank)]");
        Object.DontDestroyOnLoad(rigObject);
        var rig = rigObject.AddComponent<RigManager>();

        var head = Child(rigObject, "Head", HeadRest);
        var camera = head.AddComponent<Camera>();
        Camera.main = camera;

        var slots = new List<SlotContainer>();
        foreach (var name in new[] { "Holster Left", "Holster Right", "Back Slot" })
        {
            var slot = Child(rigObject, name, new Vector3(0, 1.1f, 0)).AddComponent<SlotContainer>();
            slot.inventorySlotReceiver = slot.gameObject.AddComponent<InventorySlotReceiver>();
            slots.Add(slot);
        }
        rig.inventory = rigObject.AddComponent<Inventory>();
        rig.inventory.bodySlots = new Il2CppReferenceArray<SlotContainer>(slots.ToArray());
        rig.inventory.specialItems = new Il2CppReferenceArray<SlotContainer>(0);

        Player.RigManager = rig;
        Player.Head = head.transform;
        Player.LeftHand = Child(rigObject, "Hand (left)", new Vector3(-0.3f, 1.2f, 0.3f)).AddComponent<Hand>();
        Player.RightHand = Child(rigObject, "Hand (right)", new Vector3(0.3f, 1.2f, 0.3f)).AddComponent<Hand>();
    }

    private static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        child.transform.position = position;
        return child;
    }

    public LevelCrate? FindLevel(string nameOrBarcode)
        => Levels.FirstOrDefault(l => l.Barcode.ID == nameOrBarcode
                                      || string.Equals(l.Title, nameOrBarcode, StringComparison.OrdinalIgnoreCase));

    public SpawnableCrate? FindCrate(string nameOrBarcode)
        => Crates.FirstOrDefault(c => c.Barcode.ID == nameOrBarcode
                                      || string.Equals(c.Title, nameOrBarcode, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A level load as the game plays it, one step a frame: the loading-screen level streamed as a
    /// session of its own, done once it is on screen, BoneLib's OnLevelLoading, a new streaming session
    /// for the level that is loading, the level built, the session done, the player spawned (OnLevelLoaded).
    /// </summary>
    public IEnumerable<float> LoadLevel(LevelCrate level, LevelCrate? loadScreen = null, float loadingScreenSeconds = 1.5f)
    {
        Console.WriteLine($"[Game] Loading {level.Title}...");
        var info = new LevelInfo(level);
        foreach (var go in _levelObjects) Object.Destroy(go);
        _levelObjects.Clear();
        SceneStreamer.BeginLoad(loadScreen ?? LoadingScreen);
        SceneStreamer.FinishLoad();
        // BoneLib reports the load once the loading screen has been up a moment, as in the game (the
        // mod looks at the streaming session every 0.1 s).
        yield return 0.2f;

        Hooking.RaiseLevelLoading(info);
        SceneStreamer.BeginLoad(level);
        GameObject.ActiveSceneName = level.Title;
        yield return loadingScreenSeconds;

        Console.WriteLine($"[Game] Streaming {level.Title} in: background loading {Application.backgroundLoadingPriority}, " +
                          $"uploads {QualitySettings.asyncUploadTimeSlice} ms a frame into a {QualitySettings.asyncUploadBufferSize} MB buffer.");
        BuildLevel(level);
        SceneStreamer.FinishLoad();
        yield return loadingScreenSeconds / 3;

        Hooking.RaiseLevelLoaded(info);
        Console.WriteLine($"[Game] {level.Title} loaded.");
    }

    // Each level has its lighting, a few textures with mip chains and crate spawners that place items.
    private void BuildLevel(LevelCrate level)
    {
        var sun = Level("Directional Light", Vector3.up * 10f);
        sun.AddComponent<Light>().shadows = LightShadows.Soft;
        Level("Reflection Probe", Vector3.up * 2f).AddComponent<ReflectionProbe>();
        for (int i = 0; i < 3; i++)
        {
            var texture = new Texture2D(1024 >> i, 1024 >> i, true) { name = $"{level.Title}_Surface_{i}" };
            Level(texture.name, Vector3.zero).AddComponent<MeshFilter>().gameObject.AddComponent<Renderer>().sharedMaterial = SurfaceMaterial(texture);
        }

        // The Hub's table holds magazines only, so the pistol's and the barrel's pools hold nothing but
        // what the player (or SelfTest.cs) spawns there; the other levels place a pistol, a barrel and
        // a magazine.
        int n = 0;
        var placed = level == Levels[0] ? Enumerable.Repeat(FindCrate("host.crate.magazine")!, 3)
                                        : Crates.Where(c => c.Kind != CrateKind.Npc);
        foreach (var crate in placed)
        {
            var spawner = Level($"CrateSpawner {crate.Title}", new Vector3(-3f + 2f * n++, 0.5f, 6f)).AddComponent<CrateSpawner>();
            spawner.crateBarcode = crate.Barcode.ID;
            spawner.SpawnNow();
        }
    }

    private static Material SurfaceMaterial(Texture2D texture)
    {
        var material = new Material("_BaseMap") { name = texture.name };
        material.SetTexture("_BaseMap", texture);
        return material;
    }

    private GameObject Level(string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        _levelObjects.Add(go);
        return go;
    }
}
