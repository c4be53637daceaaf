using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace RealView.Game;

/// <summary>
/// A managed Il2Cpp log handler that hands Unity's formatted messages and exceptions to LogShield.
/// </summary>
public class RealViewLogHandler : Il2CppSystem.Object
{
    // used by Il2CppInterop to wrap an existing native instance
    public RealViewLogHandler(nint ptr) : base(ptr) { }

    /// <summary>
    /// Creates the native object first; the class has to be registered with ClassInjector before
    /// this runs.
    /// </summary>
    public RealViewLogHandler() : base(ClassInjector.DerivedConstructorPointer<RealViewLogHandler>())
        => ClassInjector.DerivedConstructorBody(this);

    /// <summary>
    /// Same parameters as Unity's ILogHandler.LogFormat; the work is done in LogShield.
    /// </summary>
    public void LogFormat(UnityEngine.LogType logType, UnityEngine.Object? context,
        string format, Il2CppReferenceArray<Il2CppSystem.Object>? args)
        => LogShield.HandleFormat(logType, context, format, args);

    public void LogException(Il2CppSystem.Exception? exception, UnityEngine.Object? context)
        => LogShield.HandleException(exception, context);
}
