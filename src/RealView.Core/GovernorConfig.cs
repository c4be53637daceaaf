namespace RealView.Core
{
    /// <summary>Tuning for the governor that steps quality tiers up and down.</summary>
    public sealed class GovernorConfig
    {
        /// <summary>
        /// MinTier defaults to 0, so the default range is tiers 0 to 6.
        /// </summary>
        public int MinTier;
        public int MaxTier = 6;
        public float WindowSeconds = 2f;
        /// <summary>
        /// The down threshold sits well above the up threshold (0.08 against 0.01), which leaves a
        /// band of miss rates between them.
        /// </summary>
        public float DownMissRate = 0.08f;
        public float UpMissRate = 0.01f;
        public int DownWindows = 2;
        public float UpStableSeconds = 20f;
        public float ProbeSeconds = 6f;
        public float MinSecondsBetweenChanges = 4f;
        public float BaseBackoffSeconds = 20f;
        public float MaxBackoffSeconds = 300f;
        public float HelpThreshold = 0.25f;
        public float CpuHoldSeconds = 60f;
    }

    /// <summary>One measuring window: how many frames were missed, and whether a level was loading.</summary>
    public readonly struct WindowSample
    {
        public readonly float MissRate;
        public readonly bool Loading;

        public WindowSample(float missRate, bool loading)
        {
            MissRate = missRate;
            Loading = loading;
        }
    }

    /// <summary>What the governor decided, the tier it leads to, and why.</summary>
    public readonly struct GovernorDecision
    {
        public readonly GovernorAction Action;
        public readonly int Tier;
        public readonly string Reason;

        public GovernorDecision(GovernorAction action, int tier, string reason)
        {
            Action = action;
            Tier = tier;
            Reason = reason;
        }

        /// <summary>
        /// Any action other than None counts as a change; Tier is not compared.
        /// </summary>
        public bool Changed => Action != GovernorAction.None;
    }
}
