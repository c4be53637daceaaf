// Stand-in for MelonLoader's melon base classes and attributes, not the real loader: the host
// creates each mod and registers it here, as MelonLoader does when it loads a mod assembly.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using HarmonyLib;

namespace MelonLoader
{
    public abstract class MelonBase
    {
        private static readonly List<MelonBase> Registered = new List<MelonBase>();

        public static ReadOnlyCollection<MelonBase> RegisteredMelons { get; } = Registered.AsReadOnly();

        public MelonLogger.Instance LoggerInstance { get; private set; }

        public Harmony HarmonyInstance { get; private set; }

        public MelonInfoAttribute Info { get; private set; }

        public MelonAssembly MelonAssembly { get; private set; }

        public virtual void OnInitializeMelon() { }

        public virtual void OnLateInitializeMelon() { }

        public virtual void OnUpdate() { }

        public virtual void OnFixedUpdate() { }

        public virtual void OnLateUpdate() { }

        public virtual void OnGUI() { }

        public virtual void OnApplicationQuit() { }

        public virtual void OnDeinitializeMelon() { }

        // Host control: register a created melon as the loader does: its logger, its Harmony
        // instance, and its frame callbacks on MelonEvents (only the ones the mod overrides, so
        // each subscriber's method is the mod's own).
        public static void Register(MelonBase melon, Assembly assembly, MelonInfoAttribute info)
        {
            if (melon == null) throw new ArgumentNullException(nameof(melon));
            if (info == null) throw new ArgumentNullException(nameof(info));
            assembly ??= melon.GetType().Assembly;

            melon.Info = info;
            melon.MelonAssembly = new MelonAssembly(assembly);
            melon.LoggerInstance = new MelonLogger.Instance(info.Name);
            melon.HarmonyInstance = new Harmony(assembly.FullName ?? info.Name);

            lock (Registered) Registered.Add(melon);

            SubscribeIfOverridden(MelonEvents.OnUpdate, melon.OnUpdate);
            SubscribeIfOverridden(MelonEvents.OnFixedUpdate, melon.OnFixedUpdate);
            SubscribeIfOverridden(MelonEvents.OnLateUpdate, melon.OnLateUpdate);
            SubscribeIfOverridden(MelonEvents.OnGUI, melon.OnGUI);
        }

        // Host control: forget every melon, undo their Harmony patches and clear the frame
        // events, so a test starts from an empty loader.
        public static void UnregisterAll()
        {
            MelonBase[] melons;
            lock (Registered)
            {
                melons = Registered.ToArray();
                Registered.Clear();
            }
            foreach (var melon in melons)
            {
                melon.HarmonyInstance?.UnpatchAll(melon.HarmonyInstance.Id);
            }
            MelonEvents.OnUpdate.UnsubscribeAll();
            MelonEvents.OnFixedUpdate.UnsubscribeAll();
            MelonEvents.OnLateUpdate.UnsubscribeAll();
            MelonEvents.OnGUI.UnsubscribeAll();
        }

        private static void SubscribeIfOverridden(MelonEvent melonEvent, LemonAction callback)
        {
            if (callback.Method.DeclaringType != typeof(MelonBase))
            {
                melonEvent.Subscribe(callback);
            }
        }

        // The section name the loader prints for code in this assembly, if a melon owns it.
        internal static string SectionOf(Assembly assembly)
        {
            lock (Registered)
            {
                foreach (var melon in Registered)
                {
                    if (melon.MelonAssembly?.Assembly == assembly) return melon.Info?.Name;
                }
            }
            return null;
        }
    }

    public abstract class MelonMod : MelonBase
    {
    }

    public sealed class MelonAssembly
    {
        internal MelonAssembly(Assembly assembly)
        {
            Assembly = assembly;
        }

        public Assembly Assembly { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
            DownloadLink = downloadLink;
        }

        public Type SystemType { get; }

        public string Name { get; }

        public string Version { get; }

        public string Author { get; }

        public string DownloadLink { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null)
        {
            Developer = developer;
            Name = name;
        }

        public string Developer { get; }

        public string Name { get; }
    }
}
