using System.Collections.Concurrent;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using RealView.Core;
using RealView.Settings;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR;

namespace RealView.Game;

/// <summary>
/// Everything the scaler measures, kept small and quiet: frame times over time, whether we are
/// missing the target, what the headset reports about dropped frames and GPU time, and what caused
/// each stall. This runs on every frame, so it avoids the costs it exists to remove.
/// </summary>
internal sealed class PerfMonitor
{
    /// <summary>
    /// 4096 frames is about 45 s at 90 Hz.
    /// </summary>
    public readonly FrameStats Frames = new(4096);

    public float RefreshRate { get; private set; } = 90f;
    public bool RefreshFromHeadset { get; private set; }

    /// <summary>Last GPU time the headset reported, in ms. Unknown until the headset reports it.</summary>
    public float GpuMs { get; private set; }
    public bool GpuKnown { get; private set; }

    public int DroppedFrames { get; private set; }
    public int UnityGcCount { get; private set; }
    public int NetGcCount { get; private set; }

    public readonly StutterLog Stutters = new(1024);
    public StutterCause LastCause { get; private set; }
    public float LastSpikeMs { get; private set; }
    public float LastSpikeAt { get; private set; } = -100f;

    public float WindowSeconds { get; set; } = 2f;
    public event Action<float, WindowSample>? WindowCompleted;

    /// <summary>
    /// The automatic target follows the headset's refresh. The 30 fps floor keeps the interval at
    /// 33.3 ms or less, and 90 Hz gives 11.1 ms.
    /// </summary>
    public float TargetInterval => 1f / Mathf.Max(30f, Prefs.Target.Value switch
    {
        TargetRate.Fps72 => 72f,
        TargetRate.Fps80 => 80f,
        TargetRate.Fps90 => 90f,
        TargetRate.Fps120 => 120f,
        TargetRate.Fps144 => 144f,
        _ => RefreshRate,
    });

    private XRDisplaySubsystem? _display;
    private int _lastUnityGc = -1;
    private int _lastNetGc = -1;
    private int _lastDropped = -1;
    private float _nextXrPoll;
    private float _windowStart;
    private float _lastSettingChange = -100f;

    public void MarkSettingChange() => _lastSettingChange = Time.unscaledTime;

    public void Update(bool loading, float modMsThisFrame)
    {
        float dt = Time.unscaledDeltaTime;
        float now = Time.unscaledTime;
        Frames.Add(dt);

        // .NET collections are free; Unity ones marshal into the IL2CPP domain, so they run under
        // the guard and are simply skipped if the game is busy.
        bool unityGc = false, dotNetGc = false;
        Log.Soft("GC watch", () =>
        {
            int unityCollections = Il2CppSystem.GC.CollectionCount(0);
            // The first reading only sets the baseline. From then on, any change marks this frame.
            if (_lastUnityGc >= 0 && unityCollections != _lastUnityGc) { unityGc = true; UnityGcCount++; }
            _lastUnityGc = unityCollections;
        });
        // Counts only collections that reached generation 1, so the most frequent small ones are
        // not flagged as .NET collections.
        int netCollections = System.GC.CollectionCount(1);
        if (_lastNetGc >= 0 && netCollections != _lastNetGc) { dotNetGc = true; NetGcCount++; }
        _lastNetGc = netCollections;

        // Frames within half a second of a setting change carry that fact to the classifier.
        FrameFacts facts = new()
        {
            DeltaTime = dt,
            Target = TargetInterval,
            Loading = loading,
            SettingChanged = now - _lastSettingChange < 0.5f,
            UnityGc = unityGc,
            DotNetGc = dotNetGc,
            ModMs = modMsThisFrame,
            LogCount = LogShield.LastFrameLogs,
        };

        StutterCause cause = StutterClassifier.Classify(in facts);
        if (cause != StutterCause.None)
        {
            Stutters.Add(cause, now);
            LastCause = cause;
            LastSpikeMs = dt * 1000f;
            LastSpikeAt = now;
        }

        if (now >= _nextXrPoll)
        {
            // The full poll runs at most once a second.
            _nextXrPoll = now + 1f;
            PollXr();
        }
        else if (GpuKnown)
        {
            // Cheap read between the slow polls, so the number keeps moving without the cost.
            Log.Soft("XR GPU", () =>
            {
                ReadGpu();
            });
        }

        // _windowStart starts at 0, so the first window closes as soon as unscaled time reaches
        // WindowSeconds.
        if (now - _windowStart >= WindowSeconds)
        {
            float miss = Frames.MissRate(TargetInterval, WindowSeconds, 1.3f);
            _windowStart = now;
            WindowCompleted?.Invoke(now, new WindowSample(miss, loading));
        }
    }

    private void PollXr()
    {
        Log.Soft("XR stats", () =>
        {
            // A display that stopped running is dropped, and a running one is looked for again.
            if (_display == null || !_display.running)
            {
                _display = null;
                var displays = new Il2CppSystem.Collections.Generic.List<XRDisplaySubsystem>();
                SubsystemManager.GetInstances(displays);
                for (int i = 0; i < displays.Count; i++)
                {
                    if (displays[i] != null && displays[i].running) { _display = displays[i]; break; }
                }
            }
            if (_display == null) return;

            // Rates outside 30 to 500 Hz are ignored, and the last good one stays (90 by default).
            if (_display.TryGetDisplayRefreshRate(out float hz) && hz >= 30f && hz <= 500f)
            {
                RefreshRate = hz;
                RefreshFromHeadset = true;
            }
            if (_display.TryGetDroppedFrameCount(out int dropped))
            {
                // The counter is per session and can reset when the headset re-syncs.
                if (_lastDropped >= 0 && dropped >= _lastDropped)
                    DroppedFrames += dropped - _lastDropped;
                // Taken as the new baseline every time, so after a reset from 120 to 5, a next
                // reading of 8 adds 3.
                _lastDropped = dropped;
            }
            ReadGpu();
        });
    }

    private void ReadGpu()
    {
        if (_display == null) return;
        // Zero or failed readings leave the last value in place.
        if (_display.TryGetAppGPUTimeLastFrame(out float gpu) && gpu > 0f)
        {
            // Some runtimes report seconds, some milliseconds; anything under one is seconds.
            float ms = gpu < 1f ? gpu * 1000f : gpu;
            // A 90/10 running average, seeded by the first reading: 10 ms then 20 ms gives 11 ms.
            GpuMs = GpuKnown ? GpuMs * 0.9f + ms * 0.1f : ms;
            GpuKnown = true;
        }
    }
}
