using MelonLoader;

// What MelonLoader reads to find the mod and the game it is for.
[assembly: MelonInfo(typeof(RealView.RealViewMod), "RealView", RealView.RealViewMod.Version, "Evteno")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
