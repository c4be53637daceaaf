using System.Threading;
using RealView.Core;
using UnityEngine;

namespace RealView.Game
{
    /// <summary>
    /// BONELAB's log spam and its cost.
    ///
    /// Every log line can build a full stacktrace, and a flood of repeated lines costs
    /// frame time. The handler rate-limits the flood and adds a summary of what was
    /// hidden. Stripping turns off stack traces that are never read. If the handler
    /// cannot be installed, the logger's filter is raised instead.
    /// </summary>
    internal static class LogShield
    {
        static readonly object Lock = new object();
        static readonly LogType[] StrippableTypes =
            { LogType.Log, LogType.Warning, LogType.Error, LogType.Assert };

        static Logger _logger;
        static ILogHandler _original;
        static RealViewLogHandler _handler;
        static bool _handlerInstalled;
        static bool _injectionFailed;
        static bool _stackApplied;
        static volatile bool _limit;
        static SpamLimiter _limiter = new SpamLimiter(5, 10f, 512);
        static readonly System.Collections.Generic.Dictionary<LogType, StackTraceLogType> OriginalStack
            = new System.Collections.Generic.Dictionary<LogType, StackTraceLogType>();

        public static bool ShieldOn { get; private set; }
        public static bool HandlerActive => _handlerInstalled;
        public static bool FilterFallback { get; private set; }
        public static int LastFrameLogs { get; private set; }
        public static float LogsPerSecond { get; private set; }

        /// <summary>Lines the handler stopped writing over this session.</summary>
        public static long Blocked { get { lock (Lock) return _limiter.TotalSuppressed; } }
        /// <summary>Lines seen over this session.</summary>
        public static long Seen { get { lock (Lock) return _limiter.TotalSeen; } }

        public static void Apply(bool shield, bool guard, bool switchOff, bool max)
        {
            ShieldOn = shield;
            ScriptGuard.Configure(guard, switchOff, max ? 45 : 90);
            Log.Soft("Stack trace stripping", () => ApplyStackTraces(shield, max));
            // Replacing the limiter drops its counts, so Blocked, Seen and TopSpam start over with
            // each Apply.
            lock (Lock) _limiter = new SpamLimiter(max ? 3 : 5, max ? 30f : 10f, 512);
            // Volatile, so threads that log see the switch without taking the lock.
            _limit = shield;
            // The handler is installed for the script guard alone too. Shield then only decides
            // whether lines are rate-limited.
            Log.Soft("Log handler", () => ApplyHandler(shield || guard, shield));
        }

        /// <summary>Put logging back the way Unity had it, for when the mod unloads.</summary>
        public static void Shutdown()
        {
            Log.Soft("Log shutdown", () =>
            {
                ApplyStackTraces(false, false);
                ApplyHandler(false, false);
            });
        }

        /// <summary>Where the flood is coming from right now, busiest first.</summary>
        public static System.Collections.Generic.List<SpamEntry> TopSpam(int n)
        {
            lock (Lock) return _limiter.Top(n);
        }

        static void ApplyStackTraces(bool on, bool max)
        {
            if (on)
            {
                // Originals are captured only on the first strip. A second Apply while already
                // stripped would otherwise record None as the original, and Shutdown could never
                // bring Unity's traces back.
                if (!_stackApplied)
                    foreach (var type in StrippableTypes)
                        OriginalStack[type] = Application.GetStackTraceLogType(type);

                foreach (var type in StrippableTypes)
                {
                    // Logs and warnings lose their traces; in the max tier errors and
                    // asserts do too. None = no string, no decompression.
                    var drop = type == LogType.Log || type == LogType.Warning || max;
                    // Outside the max tier, errors and asserts get back the type Unity had. Moving
                    // from max to a lower tier therefore restores their traces.
                    Application.SetStackTraceLogType(type, drop
                        ? StackTraceLogType.None
                        : OriginalStack[type]);
                }
                _stackApplied = true;
            }
            else if (_stackApplied)
            {
                foreach (var kv in OriginalStack)
                    Application.SetStackTraceLogType(kv.Key, kv.Value);
                _stackApplied = false;
            }
        }

        // When our handler cannot be installed, the filter is raised instead so that
        // only errors are logged.
        static void ApplyHandler(bool install, bool shield)
        {
            // Cached after the first lookup. The throw is caught by the Log.Soft wrapper in the
            // callers.
            _logger ??= Debug.unityLogger?.TryCast<Logger>();
            if (_logger == null) throw new System.InvalidOperationException("Unity logger not found");

            if (install && !_handlerInstalled && !_injectionFailed)
            {
                try
                {
                    if (!Il2CppInterop.Runtime.Injection.ClassInjector
                            .IsTypeRegisteredInIl2Cpp<RealViewLogHandler>())
                        Il2CppInterop.Runtime.Injection.ClassInjector
                            .RegisterTypeInIl2Cpp<RealViewLogHandler>(
                                new Il2CppInterop.Runtime.Injection.RegisterTypeOptions
                                {
                                    Interfaces = new[] { typeof(ILogHandler) },
                                    LogSuccess = false,
                                });
                    _handler ??= new RealViewLogHandler();
                    // Kept so lines can be forwarded, and so uninstalling puts back exactly the
                    // handler that was there before.
                    _original = _logger.logHandler;
                    _logger.logHandler = _handler.Cast<ILogHandler>();
                    _handlerInstalled = true;
                }
                catch (System.Exception e)
                {
                    // One failure sticks for the session. Later Apply calls skip injection, and
                    // the filter fallback below takes over whenever shield is on.
                    _injectionFailed = true;
                    Log.Warn("Could not install RealView's log handler (" + e.Message + ").");
                }
            }
            else if (!install && _handlerInstalled)
            {
                if (_original != null) _logger.logHandler = _original;
                _handlerInstalled = false;
            }

            if (_handlerInstalled)
                Log.Msg(shield
                    ? "Log Spam Shield active (smart rate limiting)."
                    : "Log handler active (script guard only).");

            // The filter is written only when the fallback state changes. Turning the fallback off
            // sets LogType.Log, which lets every type through.
            var fallback = shield && _injectionFailed;
            if (fallback != FilterFallback)
            {
                _logger.filterLogType = fallback ? LogType.Error : LogType.Log;
                FilterFallback = fallback;
                if (fallback) Log.Warn("Log Spam Shield: only errors are logged instead.");
            }
        }

        internal static void HandleFormat(LogType type, Object context, string format,
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Object> args)
        {
            try
            {
                // All counted in frame time, shielded or not — the number the user
                // compares against the FPS hitch has to be the real one.
                Interlocked.Increment(ref _logsThisFrame);
                if (_limit)
                {
                    // Pre-formatted lines arrive as "{0}" with the text as the only argument.
                    // Keying on the format alone would put all of them in one bucket.
                    var message = format is "{0}" && args is { Length: > 0 } ? args[0]?.ToString() : format;
                    var key = SpamLimiter.KeyFor(message);
                    LimitResult result;
                    // Taken under the same lock as Blocked, Seen and TopSpam, because lines arrive
                    // from any thread.
                    lock (Lock) result = _limiter.Check(key, Clock.Now);
                    if (result.Verdict == LimitVerdict.Drop)
                        return;
                    if (result.Verdict == LimitVerdict.AllowWithSummary)
                        format += $"  [RealView: {result.SuppressedSinceLast} similar messages hidden]";
                }
                // With no original handler, the line is counted but written nowhere.
                _original?.LogFormat(type, context, format, args);
            }
            catch (System.Exception e) { Log.WarnOnce("log-format", "Log handler error: " + e.Message); }
        }

        // LogError goes through LogFormat, not LogException; here the script guard
        // sees the exception first.
        internal static void HandleException(Il2CppSystem.Exception exception, Object context)
        {
            try
            {
                Interlocked.Increment(ref _logsThisFrame);
                var message = exception?.Message ?? "null";
                // When the guard takes the exception, it is neither rate-limited nor forwarded.
                if (ScriptGuard.OnException(exception, context, message)) return;
                if (_limit)
                {
                    // The prefix keeps exception keys apart from plain lines with the same text.
                    var key = "Exception: " + SpamLimiter.KeyFor(message);
                    LimitResult result;
                    lock (Lock) result = _limiter.Check(key, Clock.Now);
                    if (result.Verdict == LimitVerdict.Drop) return;
                }
                _original?.LogException(exception, context);
            }
            catch (System.Exception e) { Log.WarnOnce("log-exception", "Log handler error: " + e.Message); }
        }

        // Written from whichever thread asks for a line, so the frame number comes from
        // here and is reset by the tick loop.
        static int _logsThisFrame;
        static int _logsThisSecond;
        static float _secondStart;

        public static void EndFrame()
        {
            LastFrameLogs = Interlocked.Exchange(ref _logsThisFrame, 0);
            // _logsThisSecond and _secondStart are touched only here, so EndFrame must only be
            // called from the tick loop.
            _logsThisSecond += LastFrameLogs;
            var now = Clock.Now;
            if (now - _secondStart >= 1f)
            {
                // Divides by the real elapsed time rather than 1. For example, 180 lines over 1.2
                // s gives 150 per second.
                LogsPerSecond = _logsThisSecond / (now - _secondStart);
                _logsThisSecond = 0;
                _secondStart = now;
            }
        }
    }
}
