// Starts BONELAB's stand-in with the mod loaded, then takes the player's commands from standard input.
var host = new Host.GameHost();
host.Start();
host.RunPrompt(Console.In);
