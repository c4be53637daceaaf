// Starts BONELAB's stand-in with the mod loaded, then takes the player's commands from standard input.
// With --refuse-injection the game's Il2CppInterop refuses to inject the mod's classes.
Il2CppInterop.Runtime.Injection.ClassInjector.Refuse = args.Contains("--refuse-injection");
var host = new Host.GameHost();
host.Start();
host.RunPrompt(Console.In);
