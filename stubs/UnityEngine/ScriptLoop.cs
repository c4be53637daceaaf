// Stand-in for Unity's player loop, not the engine's: each frame it calls the scripts' FixedUpdate,
// Update and LateUpdate, and logs what they throw through the Unity logger as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class ScriptLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        private static float _fixedTime;

        // Host control: runs one frame of scripts, after Time.Advance. FixedUpdate runs once per
        // fixedDeltaTime of game time that has passed, as Unity's physics step does.
        public static void RunFrame()
        {
            _fixedTime += Time.deltaTime;
            for (; Time.fixedDeltaTime > 0f && _fixedTime >= Time.fixedDeltaTime; _fixedTime -= Time.fixedDeltaTime)
                Send("FixedUpdate");
            Send("Update");
            Send("LateUpdate");
        }

        private static void Send(string message)
        {
            foreach (var script in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (!Runs(script)) continue;
                var method = Find(script.GetType(), message);
                if (method == null) continue;
                try
                {
                    method.Invoke(script, BindingFlags.DoNotWrapExceptions, null, null, null);
                }
                catch (Exception e)
                {
                    Debug.unityLogger.logHandler?.LogException(new Il2CppSystem.Exception(e.Message, StackOf(e, method)), script);
                }
            }
        }

        private static bool Runs(MonoBehaviour script)
            => script != null && script.enabled && script.gameObject != null && script.gameObject.activeInHierarchy;

        // The most derived parameterless method of that name, of any visibility, declared by the script.
        private static MethodInfo Find(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out var found)) return found;
            for (var t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    Type.EmptyTypes);
            return Messages[(type, name)] = found;
        }

        // Unity's style, one frame a line from the throw site down to the message method:
        // "Namespace.Type.Method (System.Int32 count) (at /path/File.cs:12)".
        private static string StackOf(Exception e, MethodInfo message)
        {
            var text = new StringBuilder();
            foreach (var frame in new System.Diagnostics.StackTrace(e, true).GetFrames())
            {
                var method = frame.GetMethod();
                if (method == null) continue;
                var parameters = string.Join(", ", method.GetParameters().Select(p => p.ParameterType.FullName + " " + p.Name));
                text.Append(method.DeclaringType?.FullName).Append('.').Append(method.Name).Append(" (").Append(parameters).Append(')');
                if (frame.GetFileName() is { } file) text.Append(" (at ").Append(file).Append(':').Append(frame.GetFileLineNumber()).Append(')');
                text.Append('\n');
                // A method patched with Harmony runs as a dynamic method, which has no handle.
                if (method == message || method is not System.Reflection.Emit.DynamicMethod && method.MethodHandle == message.MethodHandle) break;
            }
            return text.ToString();
        }
    }
}
