// Stand-in for BoneLib's game hooks, player access and helpers, not the real library: the events are
// raised by the host as the game would, and the player's parts are set by the host that builds the rig.
using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace BoneLib
{
    // The level a loading or loaded event is about.
    public readonly struct LevelInfo
    {
        public LevelInfo(LevelCrate level)
        {
            title = level?.Title ?? "";
            barcode = level?.Barcode?.ID ?? "";
        }

        public string title { get; }

        public string barcode { get; }
    }

    public static class Hooking
    {
        public static event Action OnMarrowGameStarted;

        public static event Action<LevelInfo> OnLevelLoading;

        public static event Action<LevelInfo> OnLevelLoaded;

        public static event Action<Il2CppSLZ.VRMK.Avatar> OnSwitchAvatarPostfix;

        // Host control: the game has started.
        public static void RaiseMarrowGameStarted() => OnMarrowGameStarted?.Invoke();

        // Host control: a level starts loading.
        public static void RaiseLevelLoading(LevelInfo info) => OnLevelLoading?.Invoke(info);

        // Host control: a level has loaded.
        public static void RaiseLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);

        // Host control: the player has switched avatar.
        public static void RaiseSwitchAvatar(Il2CppSLZ.VRMK.Avatar avatar) => OnSwitchAvatarPostfix?.Invoke(avatar);

        // Host control: forget every subscriber, as a fresh game would start.
        public static void Reset()
        {
            OnMarrowGameStarted = null;
            OnLevelLoading = null;
            OnLevelLoaded = null;
            OnSwitchAvatarPostfix = null;
        }
    }

    public static class Player
    {
        // Host control (all four): the player's rig as the host built it; null before there is one.
        public static Transform Head { get; set; }

        public static Hand LeftHand { get; set; }

        public static Hand RightHand { get; set; }

        public static RigManager RigManager { get; set; }
    }

    public static class HelperMethods
    {
        // Spawns a copy of the crate through its pool; an unknown barcode spawns nothing.
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy,
                                      Action<GameObject> spawnAction, Action<GameObject> despawnAction)
            => Il2CppSLZ.Marrow.Pool.AssetSpawner.Spawn(barcode, position, rotation, scale, spawnAction, despawnAction);
    }
}
