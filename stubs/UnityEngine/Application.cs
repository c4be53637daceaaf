// Stand-in for Unity's application, screen and system queries, not the engine's: plain state,
// with the folders under the working directory (the game folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    // Ordered as Unity's, so that `<` compares priorities.
    public enum ThreadPriority
    {
        Low = 0,
        BelowNormal = 1,
        Normal = 2,
        High = 4,
    }

    public static class Application
    {
        private static readonly Dictionary<LogType, StackTraceLogType> StackTraces = new();

        // Where Unity keeps the player's log (Player.log, Player-prev.log) for this game.
        public static string persistentDataPath
        {
            get
            {
                PlayerLog.Open();
                return PlayerLog.Folder;
            }
        }

        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;

        public static int targetFrameRate { get; set; } = -1;

        // Host control: raised when the game asks to quit; the host ends its frame loop.
        public static event Action QuitRequested;

        public static void Quit() => QuitRequested?.Invoke();

        public static StackTraceLogType GetStackTraceLogType(LogType logType)
        {
            lock (StackTraces)
                return StackTraces.TryGetValue(logType, out var value) ? value : StackTraceLogType.ScriptOnly;
        }

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType)
        {
            lock (StackTraces) StackTraces[logType] = stackTraceType;
        }
    }

    public static class SystemInfo
    {
        // Installed memory in MB, from the kernel's MemTotal.
        public static int systemMemorySize
        {
            get
            {
                try
                {
                    foreach (var line in File.ReadLines("/proc/meminfo"))
                        if (line.StartsWith("MemTotal:"))
                            return (int)(long.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
            }
        }
    }

    public static class Screen
    {
        // Host control: the size and mode of the game's window.
        public static int width { get; set; } = 1920;

        // Host control: see width.
        public static int height { get; set; } = 1080;

        // Host control: see width.
        public static bool fullScreen { get; set; } = true;
    }

    // Nothing is drawn here, so a screenshot is a black picture of the screen's size.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            int w = Math.Max(1, Screen.width), h = Math.Max(1, Screen.height);
            using var file = File.Create(filename);
            file.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });

            var header = new byte[13];
            WriteBigEndian(header, 0, w);
            WriteBigEndian(header, 4, h);
            header[8] = 8;      // bits per channel
            header[9] = 2;      // RGB
            WriteChunk(file, "IHDR", header);

            using (var pixels = new MemoryStream())
            {
                using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
                {
                    var row = new byte[1 + w * 3];    // filter byte 0, then black pixels
                    for (int y = 0; y < h; y++) zlib.Write(row);
                }
                WriteChunk(file, "IDAT", pixels.ToArray());
            }
            WriteChunk(file, "IEND", Array.Empty<byte>());
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var head = new byte[8];
            WriteBigEndian(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            stream.Write(head);
            stream.Write(data);

            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8; i++) crc = Crc(crc, head[i]);
            foreach (var b in data) crc = Crc(crc, b);
            var tail = new byte[4];
            WriteBigEndian(tail, 0, (int)~crc);
            stream.Write(tail);
        }

        private static uint Crc(uint crc, byte b)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            return crc;
        }

        private static void WriteBigEndian(byte[] buffer, int at, int value)
        {
            buffer[at] = (byte)(value >> 24);
            buffer[at + 1] = (byte)(value >> 16);
            buffer[at + 2] = (byte)(value >> 8);
            buffer[at + 3] = (byte)value;
        }
    }
}
