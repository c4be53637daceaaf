namespace RealView.Core;

/// <summary>
/// Chooses a graphics tier from observed behaviour (pure, no timing or I/O).
/// </summary>
public sealed class AutoGovernor
{
    private readonly GovernorConfig _cfg;
    private readonly Func<int, string> _tierName;
    private readonly int _tierCount;
    private readonly Dictionary<int, float> _backoff = new();

    private int _tier;
    private int _badWindows;
    private float _stableSeconds;
    /// <summary>
    /// Starts at negative infinity so the first step is never held back by
    /// MinSecondsBetweenChanges.
    /// </summary>
    private float _lastChange = float.NegativeInfinity;
    private GovernorPhase _phase = GovernorPhase.Stable;
    private float _phaseStart;
    /// <summary>
    /// True once the current check or probe has had its first window discarded. Enter sets it true
    /// for Stable, so stable windows are never dropped.
    /// </summary>
    private bool _settleSkipped;

    private int _probeFromTier;
    private float _missBeforeStep;
    private float _evalSum;
    private int _evalCount;

    // CPU-limited detection. When stepping lower no longer helps, the step
    // chain returns to the tier it started from and holds there for a while.
    private int _unhelpfulSteps;
    private int _chainStartTier = -1;
    private float _holdUntil = float.NegativeInfinity;

    public string LastReason { get; private set; } = "Starting";

    public AutoGovernor(GovernorConfig cfg, int startTier, Func<int, string>? names = null, int tierCount = -1)
    {
        _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
        _tierName = names ?? TierTable.Name;
        // Bounds come from the caller's ladder.
        _tierCount = tierCount > 0 ? tierCount : TierTable.Count;
        _tier = Clamp(startTier);
    }

    public int Tier => _tier;
    public GovernorPhase Phase => _phase;
    public bool CpuLimited { get; private set; }
    public GovernorConfig Config => _cfg;

    /// True when the next level up has a failure recorded against it.
    public bool NextTierFailed => _backoff.ContainsKey(_tier + 1);

    public void Reset(int tier)
    {
        _tier = Clamp(tier);
        _badWindows = 0;
        _stableSeconds = 0f;
        _phase = GovernorPhase.Stable;
        _unhelpfulSteps = 0;
        _chainStartTier = -1;
        _holdUntil = float.NegativeInfinity;
        CpuLimited = false;
        _backoff.Clear();
        LastReason = "Reset";
    }

    /// Moves to a tier without going through the control logic, so an externally
    /// applied level is not mistaken for a probe.
    public void MoveTo(int tier)
    {
        _tier = Clamp(tier);
        _phase = GovernorPhase.Stable;
        // Unlike Reset, this keeps the backoff penalties, any CPU-limited hold and _lastChange.
        _settleSkipped = true;
        _badWindows = 0;
        _stableSeconds = 0f;
        _unhelpfulSteps = 0;
        _chainStartTier = -1;
    }

    public GovernorDecision Update(float now, WindowSample sample)
    {
        // The hold expires here, before the loading check, so it can clear even while a load is
        // running.
        if (CpuLimited && now >= _holdUntil)
        {
            CpuLimited = false;
            _unhelpfulSteps = 0;
            _chainStartTier = -1;
        }
        // A load stall is not a graphics-heat signal.
        if (sample.Loading)
        {
            _badWindows = 0;
            _stableSeconds = 0f;
            return None();
        }
        // The first window after entering a check or probe is discarded: the tier
        // was just applied and its shaders/assets are still warming up.
        if (_phase != GovernorPhase.Stable && !_settleSkipped)
        {
            _settleSkipped = true;
            return None();
        }

        return _phase switch
        {
            GovernorPhase.CheckingDown => UpdateCheck(now, sample),
            GovernorPhase.ProbingUp => UpdateProbe(now, sample),
            _ => UpdateStable(now, sample),
        };
    }

    private GovernorDecision UpdateStable(float now, WindowSample sample)
    {
        var bad = sample.MissRate >= _cfg.DownMissRate;
        var comfortable = sample.MissRate <= _cfg.UpMissRate;

        if (bad)
        {
            _badWindows++;
            _stableSeconds = 0f;
            if (_badWindows >= _cfg.DownWindows && CanStepDown(now))
            {
                return StepDown(now, sample.MissRate, "Dropping frames");
            }
            return None();
        }

        _badWindows = 0;
        if (!comfortable)
        {
            _stableSeconds = 0f;
            return None();
        }

        _stableSeconds += _cfg.WindowSeconds;
        // The top is the lower of MaxTier and the last ladder index, the same bound Clamp uses.
        if (_tier >= Math.Min(_cfg.MaxTier, _tierCount - 1) || CpuLimited)
        {
            return None();
        }
        if (now - _lastChange < _cfg.MinSecondsBetweenChanges)
        {
            return None();
        }
        // A tier that failed a probe needs extra comfortable time. For example, UpStableSeconds 30
        // plus a 60 s backoff means 90 s.
        var wanted = _cfg.UpStableSeconds + Backoff(_tier + 1);
        // The 0.001 absorbs float drift from adding WindowSeconds repeatedly, which can leave the
        // sum just under an exact target.
        if (_stableSeconds + 0.001f < wanted)
        {
            return None();
        }

        _probeFromTier = _tier;
        _tier++;
        Enter(GovernorPhase.ProbingUp, now);
        _stableSeconds = 0f;
        return Changed(GovernorAction.StepUp, "Headroom: trying " + _tierName(_tier));
    }

    private GovernorDecision UpdateProbe(float now, WindowSample sample)
    {
        // A probe that produces misses is reverted and penalised.
        if (sample.MissRate >= _cfg.DownMissRate * 0.75f)
        {
            var failed = _tier;
            // The penalty doubles on each failure from the base and is capped at the max. For
            // example, base 30 and max 300 give 30, 60, 120, 240, 300. Max lifts a stored value
            // that is below the base.
            _backoff[failed] = Math.Min(
                _cfg.MaxBackoffSeconds,
                _backoff.TryGetValue(failed, out var current) ? Math.Max(current * 2f, _cfg.BaseBackoffSeconds) : _cfg.BaseBackoffSeconds);
            _tier = _probeFromTier;
            Enter(GovernorPhase.Stable, now);
            _stableSeconds = 0f;
            return Changed(GovernorAction.Revert, _tierName(failed) + " was too heavy");
        }

        if (now - _phaseStart >= _cfg.ProbeSeconds)
        {
            _backoff.Remove(_tier);
            // The phase is set directly instead of through Enter, so _lastChange keeps the time
            // the probe started.
            _phase = GovernorPhase.Stable;
            _stableSeconds = 0f;
            LastReason = "Holding " + _tierName(_tier);
        }
        return None();
    }

    private GovernorDecision UpdateCheck(float now, WindowSample sample)
    {
        _evalSum += sample.MissRate;
        _evalCount++;
        // At least one window is averaged even if DownWindows is zero or negative.
        if (_evalCount < Math.Max(1, _cfg.DownWindows))
        {
            return None();
        }

        var missed = _evalSum / _evalCount;
        // The average must fall by the HelpThreshold fraction. For example, 0.4 before and a
        // threshold of 0.25 require 0.3 or less.
        var improved = missed <= _missBeforeStep * (1f - _cfg.HelpThreshold);
        var stillBad = missed >= _cfg.DownMissRate;

        if (improved)
        {
            _unhelpfulSteps = 0;
            _chainStartTier = -1;
        }
        else
        {
            _unhelpfulSteps++;
            if (_unhelpfulSteps >= 2 && _chainStartTier >= 0)
            {
                // A second drop the level could not help with says the loss is
                // not graphics. Return to where the chain began.
                _tier = Clamp(_chainStartTier);
                CpuLimited = true;
                _holdUntil = now + _cfg.CpuHoldSeconds;
                _unhelpfulSteps = 0;
                _chainStartTier = -1;
                Enter(GovernorPhase.Stable, now);
                _badWindows = 0;
                return Changed(GovernorAction.Revert, "CPU-limited: lower graphics did not help");
            }
        }

        // Set directly, so change spacing still counts from the step down.
        _phase = GovernorPhase.Stable;
        // A still-bad result preloads the counter, so the next bad stable window can step at once
        // if stepping is blocked now.
        _badWindows = stillBad ? _cfg.DownWindows : 0;

        // Keep stepping while the scene is still dropping frames. A step that
        // did not help still counts toward the CPU-limited verdict.
        if (stillBad && CanStepDown(now))
        {
            return StepDown(now, missed, improved ? "Still dropping frames" : "Step did not help, trying one more");
        }
        return None();
    }

    private bool CanStepDown(float now)
    {
        return _tier > _cfg.MinTier
            && !CpuLimited
            && now - _lastChange >= _cfg.MinSecondsBetweenChanges;
    }

    private GovernorDecision StepDown(float now, float missRate, string reason)
    {
        // A new chain starts only when no unhelpful steps are pending. Later steps keep the
        // original tier so the CPU-limited revert returns there.
        if (_unhelpfulSteps == 0 || _chainStartTier < 0)
        {
            _chainStartTier = _tier;
        }
        _missBeforeStep = missRate;
        _tier--;
        _badWindows = 0;
        Enter(GovernorPhase.CheckingDown, now);
        return Changed(GovernorAction.StepDown, reason + ": " + _tierName(_tier));
    }

    private void Enter(GovernorPhase phase, float now)
    {
        _phase = phase;
        _phaseStart = now;
        _lastChange = now;
        _settleSkipped = phase == GovernorPhase.Stable;
        _evalSum = 0f;
        _evalCount = 0;
    }

    private float Backoff(int tier) => _backoff.TryGetValue(tier, out var value) ? value : 0f;

    private GovernorDecision Changed(GovernorAction action, string reason)
    {
        LastReason = reason;
        return new GovernorDecision(action, _tier, reason);
    }

    private GovernorDecision None() => new(GovernorAction.None, _tier, LastReason);

    private int Clamp(int tier)
    {
        var top = Math.Min(_cfg.MaxTier, _tierCount - 1);
        // The floor is MinTier, but never above the top or below 0. For example, MinTier 2,
        // MaxTier 5 and 4 tiers give the range 2..3.
        return Math.Max(Math.Max(0, Math.Min(_cfg.MinTier, top)), Math.Min(top, tier));
    }
}
