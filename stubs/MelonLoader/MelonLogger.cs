// Stand-in for MelonLoader's logger, not the real one: lines go to standard output as
// "[Section] text", and the loader's log callbacks are raised for every line.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using MelonLoader.Logging;

namespace MelonLoader
{
    public class MelonLogger
    {
        public static event Action<ColorARGB, ColorARGB, string, string> MsgDrawingCallbackHandler;

        public static event Action<string, string> WarningCallbackHandler;

        public static event Action<string, string> ErrorCallbackHandler;

        // The static calls log under the calling mod's name, found from its assembly.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string txt) => WriteMsg(MelonBase.SectionOf(Assembly.GetCallingAssembly()), ColorARGB.White, txt);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string txt) => WriteWarning(MelonBase.SectionOf(Assembly.GetCallingAssembly()), txt);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string txt) => WriteError(MelonBase.SectionOf(Assembly.GetCallingAssembly()), txt);

        internal static void WriteMsg(string section, ColorARGB nameColor, string txt)
        {
            Console.WriteLine(Line(section, txt));
            MsgDrawingCallbackHandler?.Invoke(nameColor, ColorARGB.White, section, txt);
        }

        internal static void WriteWarning(string section, string txt)
        {
            Console.WriteLine(Line(section, "WARNING: " + txt));
            WarningCallbackHandler?.Invoke(section, txt);
        }

        internal static void WriteError(string section, string txt)
        {
            Console.WriteLine(Line(section, "ERROR: " + txt));
            ErrorCallbackHandler?.Invoke(section, txt);
        }

        /// <summary>
        /// No time is put before a line and nothing goes to a log file here, unlike MelonLoader,
        /// which stamps each console line with the time and also writes it to its log file.
        /// </summary>
        private static string Line(string section, string txt) =>
            string.IsNullOrEmpty(section) ? txt : "[" + section + "] " + txt;

        public class Instance
        {
            public Instance(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public ColorARGB NameColor { get; set; } = ColorARGB.White;

            public void Msg(string txt) => WriteMsg(Name, NameColor, txt);

            public void Warning(string txt) => WriteWarning(Name, txt);

            public void Error(string txt) => WriteError(Name, txt);
        }
    }
}

namespace MelonLoader.Logging
{
    public struct ColorARGB
    {
        public static readonly ColorARGB White = new ColorARGB(255, 255, 255, 255);

        public ColorARGB(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        public byte A { get; set; }

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }
    }
}
