// Stand-in for BONELAB's level streaming (SceneStreamer and its session), not the real game: the host
// is asked to load a level and moves the session from loading to done as it plays the load out.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow.Warehouse;

namespace Il2CppSLZ.Marrow.SceneStreaming
{
    public enum StreamStatus
    {
        NONE,
        LOADING,
        DONE,
    }

    // One level load, from its start until the level is on screen.
    public sealed class StreamSession : Il2CppObjectBase
    {
        public StreamSession() : base(IntPtr.Zero) { }

        public StreamStatus Status { get; set; }

        public LevelCrate Level { get; set; }
    }

    public static class SceneStreamer
    {
        // The current load, or the last one; null before any load.
        public static StreamSession Session { get; set; }

        // Host control: the levels the game has; Load finds the asked-for level here.
        public static List<LevelCrate> Levels { get; } = new();

        // Host control: raised when the game is asked to load a level, with the loading screen to show
        // first (null: the game's own); the host plays the load out with BeginLoad and FinishLoad.
        public static event Action<Barcode, Barcode> LoadRequested;

        public static void Load(Barcode level, Barcode loadLevel)
        {
            var crate = Find(level?.ID);
            if (crate == null)
            {
                Console.WriteLine($"[SceneStreamer] no level with barcode '{level?.ID}'");
                return;
            }
            LoadRequested?.Invoke(crate.Barcode, loadLevel);
        }

        // Host control: the level with this barcode, or null.
        public static LevelCrate Find(string barcode)
        {
            if (barcode == null) return null;
            foreach (var crate in Levels)
                if (crate != null && crate.Barcode.ID == barcode) return crate;
            return null;
        }

        // Host control: a load of this level starts; the old level's crate spawners and every copy out
        // of the pools go with it.
        public static StreamSession BeginLoad(LevelCrate level)
        {
            foreach (var spawner in UnityEngine.Object.Live.OfType<CrateSpawner>().ToArray())
                UnityEngine.Object.Destroy(spawner.gameObject);
            Pool.AssetSpawner.ClearLevel();
            Session = new StreamSession { Status = StreamStatus.LOADING, Level = level };
            return Session;
        }

        // Host control: the level being loaded is on screen.
        public static void FinishLoad()
        {
            if (Session != null) Session.Status = StreamStatus.DONE;
        }
    }
}
