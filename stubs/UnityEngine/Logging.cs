// Stand-in for Unity's logging (Debug, Logger, ILogHandler), not the engine's: the game's own handler
// prints each line to standard output as "[Unity] text" and keeps Player.log as Unity does.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public enum StackTraceLogType
    {
        None,
        ScriptOnly,
        Full,
    }

    // Unity's ILogHandler is an interface; through Il2CppInterop it is a class, and an injected class
    // registered with it is reached through this wrapper, which calls the injected object's own
    // LogFormat/LogException.
    public class ILogHandler : Il2CppSystem.Object
    {
        private readonly Il2CppObjectBase _wrapped;

        protected ILogHandler() { }

        public ILogHandler(Il2CppObjectBase wrapped) : base(wrapped.Pointer) => _wrapped = wrapped;

        public virtual void LogFormat(LogType logType, Object context, string format,
            Il2CppReferenceArray<Il2CppSystem.Object> args)
            => CallWrapped(nameof(LogFormat), logType, context, format, args);

        public virtual void LogException(Il2CppSystem.Exception exception, Object context)
            => CallWrapped(nameof(LogException), exception, context);

        private void CallWrapped(string name, params object[] arguments)
        {
            if (_wrapped is null) return;
            var types = typeof(ILogHandler).GetMethod(name).GetParameters().Select(p => p.ParameterType).ToArray();
            var method = _wrapped.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance, types)
                ?? throw new MissingMethodException(_wrapped.GetType().Name, name);
            method.Invoke(_wrapped, BindingFlags.DoNotWrapExceptions, null, arguments, null);
        }
    }

    // The game's own handler. As Unity does, Player.log gets the caller's stack trace under each
    // line unless Application's StackTraceLogType for that log type is None.
    internal sealed class DebugLogHandler : ILogHandler
    {
        public override void LogFormat(LogType logType, Object context, string format,
            Il2CppReferenceArray<Il2CppSystem.Object> args)
            => PlayerLog.Write(args is { Length: > 0 } ? string.Format(format, args.Cast<object>().ToArray()) : format,
                Application.GetStackTraceLogType(logType) == StackTraceLogType.None ? null : CallerStack());

        // The frames below Debug's and Logger's own, in Unity's "Type:Method ()" form.
        private static string CallerStack()
        {
            var frames = new System.Diagnostics.StackTrace(1).GetFrames();
            int from = Array.FindLastIndex(frames, f => f.GetMethod()?.DeclaringType is { } t && (t == typeof(Debug) || t == typeof(Logger))) + 1;
            return string.Join("\n", frames.Skip(from).Select(f => f.GetMethod()?.DeclaringType?.FullName + ":" + f.GetMethod()?.Name + " ()"));
        }

        public override void LogException(Il2CppSystem.Exception exception, Object context)
            => PlayerLog.Write("Exception: " + (exception?.Message ?? "null"), exception?.StackTrace);
    }

    public class Logger : Il2CppSystem.Object
    {
        public Logger(ILogHandler logHandler) => this.logHandler = logHandler;

        public ILogHandler logHandler { get; set; }

        public bool logEnabled { get; set; } = true;

        public LogType filterLogType { get; set; } = LogType.Log;

        // Lines below the filter's severity are dropped (Log < Warning < Error, Assert, Exception).
        public bool IsLogTypeAllowed(LogType logType)
            => logEnabled && Severity(logType) >= Severity(filterLogType);

        private static int Severity(LogType logType)
            => logType == LogType.Log ? 0 : logType == LogType.Warning ? 1 : 2;

        public void Log(LogType logType, object message, Object context = null)
        {
            if (!IsLogTypeAllowed(logType)) return;
            var args = new Il2CppReferenceArray<Il2CppSystem.Object>(new Il2CppSystem.Object[] { new Text(message?.ToString() ?? "Null") });
            logHandler?.LogFormat(logType, context, "{0}", args);
        }

        public void LogException(Il2CppSystem.Exception exception, Object context = null)
        {
            if (logEnabled) logHandler?.LogException(exception, context);
        }

        // A message string as the Il2Cpp object the handler receives.
        private sealed class Text : Il2CppSystem.Object
        {
            private readonly string _text;

            public Text(string text) => _text = text;

            public override string ToString() => _text;
        }
    }

    public static class Debug
    {
        public static Logger unityLogger { get; } = new(new DebugLogHandler());

        public static void Log(object message) => unityLogger.Log(LogType.Log, message);

        public static void Log(object message, Object context) => unityLogger.Log(LogType.Log, message, context);

        public static void LogWarning(object message) => unityLogger.Log(LogType.Warning, message);

        public static void LogWarning(object message, Object context) => unityLogger.Log(LogType.Warning, message, context);

        public static void LogError(object message) => unityLogger.Log(LogType.Error, message);

        public static void LogError(object message, Object context) => unityLogger.Log(LogType.Error, message, context);

        public static void LogException(Il2CppSystem.Exception exception, Object context = null)
            => unityLogger.LogException(exception, context);
    }

    // The player's log file: at the first use in a session the last one becomes Player-prev.log,
    // as Unity does at start-up, so the mod can read how the previous session ended.
    internal static class PlayerLog
    {
        private static readonly object Gate = new();
        private static StreamWriter _file;

        internal static string Folder { get; private set; }

        internal static void Open()
        {
            lock (Gate)
            {
                if (Folder != null) return;
                Folder = Path.Combine(Directory.GetCurrentDirectory(), "AppData", "LocalLow", "Stress Level Zero", "BONELAB");
                Directory.CreateDirectory(Folder);
                string current = Path.Combine(Folder, "Player.log");
                if (File.Exists(current)) File.Move(current, Path.Combine(Folder, "Player-prev.log"), overwrite: true);
                _file = new StreamWriter(current, append: false) { AutoFlush = true };
            }
        }

        internal static void Write(string line, string stackTrace = null)
        {
            Console.WriteLine("[Unity] " + line);
            Open();
            lock (Gate)
            {
                _file.WriteLine(line);
                if (!string.IsNullOrEmpty(stackTrace)) _file.WriteLine(stackTrace);
            }
        }
    }
}
