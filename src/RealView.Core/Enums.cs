namespace RealView.Core;

// The order of each enum is the order the menu cycles through; the preferences
// file stores them by name.

/// <summary>Foveated rendering level, from none to the narrowest sharp centre.</summary>
public enum Foveation { Off, Wide, Medium, Narrow }

/// <summary>Which graphics settings RealView applies.</summary>
public enum QualityMode { Off, Auto, Performance, Balanced, Quality, Ultra, Extreme, Custom }

/// <summary>How close the machine is to running out of memory; higher is worse.</summary>
public enum MemoryLevel { Ok, Low, Critical }

/// <summary>How much of one realistic-rendering extra is wanted.</summary>
public enum Extra { Off, Lite, Full }

/// <summary>What sort of spawned item the cleaner looks at.</summary>
public enum ItemKind { Other, Gun, Magazine, Npc }

/// <summary>The cleaner's verdict on one item.</summary>
public enum CleanVerdict { Keep, Remove }

/// <summary>What to do with a spawner's pool.</summary>
public enum PoolAction { None, Trim, Unload }

/// <summary>Whether to collect garbage now.</summary>
public enum GcPlan { None, CollectNow, CollectQuiet }

/// <summary>What the governor did this window.</summary>
public enum GovernorAction { None, StepDown, StepUp, Revert }

/// <summary>Where the governor is between changes.</summary>
public enum GovernorPhase { Stable, CheckingDown, ProbingUp }
