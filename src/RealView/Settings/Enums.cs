namespace RealView.Settings
{
    // The order of each enum is the order the menu cycles through; the preferences
    // file stores them by name.

    /// <summary>Strength of the stutter and lag fixes.</summary>
    public enum SmoothLevel { Off, Smooth, Max }

    /// <summary>Colour look.</summary>
    public enum LookPreset { Off, Natural, Vivid, Cinematic, Warm, Cool, Custom }

    /// <summary>Tonemapping of the Custom look.</summary>
    public enum Tonemapper { Keep, Neutral, ACES }

    /// <summary>Where the performance readout is shown.</summary>
    public enum HudMode { Off, LeftWrist, RightWrist, View }

    /// <summary>How much the performance readout shows.</summary>
    public enum HudDetail { Minimal, Full }

    /// <summary>The frame rate Auto holds.</summary>
    public enum TargetRate { Headset, Fps72, Fps80, Fps90, Fps120, Fps144 }

    /// <summary>How quickly Auto reacts.</summary>
    public enum Aggressiveness { Gentle, Normal, Fast }

    /// <summary>MSAA sample counts as the menu shows them.</summary>
    public enum MsaaOption { x1, x2, x4, x8 }
}
