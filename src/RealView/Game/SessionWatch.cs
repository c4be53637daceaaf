using System;
using System.IO;
using System.Text;
using System.Threading;
using MelonLoader.Utils;
using RealView.Core;

namespace RealView.Game
{
    /// <summary>
    /// Remembers how this session is going, so an unexplained shutdown can be given an explanation.
    ///
    /// The file keeps one small record at a time, which is rewritten every so often while the game
    /// runs. At the next start it is read alongside BONELAB's own log of the last session
    /// ("Player-prev.log"), so an ordinary exception gets a clear name.
    /// </summary>
    internal static class SessionWatch
    {
        // How often the record is rewritten while the game runs.
        private const float WriteSeconds = 20f;

        // How much of BONELAB's own log is read when looking for the previous session's last
        // exception; a bound keeps memory flat under very chatty mods.
        const int LogTailBytes = 256 * 1024;

        static string _path;
        static bool _closed;
        static int _writing;
        static float _nextWrite;
        static MemoryLevel _writtenLevel = MemoryLevel.Ok;

        /// <summary>How the previous session ended, in a sentence, for the diagnostics panel.</summary>
        public static string LastSessionSummary { get; private set; } = "Checking…";
        /// <summary>Multi-line account of how the previous session ended, for the diagnostics panel.</summary>
        public static string LastSessionDetails { get; private set; } = "";

        /// <summary>Start the record and, off the game thread, look at the one that came before.</summary>
        public static void Begin()
        {
            var dir = Path.Combine(MelonEnvironment.UserDataDirectory, "RealView");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "session.txt");

            SessionMarker previous = null;
            try
            {
                // An unreadable or malformed file leaves previous null, which the analysis reports
                // as no earlier session.
                if (File.Exists(_path)) previous = SessionMarker.Parse(File.ReadAllText(_path));
            }
            catch (Exception ex) { Log.Warn("Could not read the last session file: " + ex.Message); }

            _started = Now();
            // The old record is read before this write replaces it. Swapping the two steps would
            // make every start look at its own fresh "running" record.
            Write(new SessionMarker { State = "running", Started = _started, Seen = _started });

            // Previous-session analysis reads up to 256 KB of the game's log, which is blocking
            // file I/O, so it runs on the thread pool rather than the game's main thread.
            var unityLog = PreviousUnityLog();
            // The log path is worked out here on the game thread because it reads a Unity
            // property. Only the file read and the parsing go to the pool.
            ThreadPool.QueueUserWorkItem(_ => Analyze(previous, unityLog));
        }

        /// <summary>Rewrite the record now if it is due, or sooner when the memory level has changed.</summary>
        public static void Tick(MemoryGuard memory)
        {
            if (_path == null || _closed) return;
            // With no sample yet the level counts as Ok, so it does not force an early write.
            var level = memory.HasSample ? memory.Level : MemoryLevel.Ok;
            // A write happens when the interval has passed or the memory level differs from the
            // last one written. _nextWrite starts at zero, so the first tick writes at once.
            if (Clock.Now < _nextWrite && level == _writtenLevel) return;
            // One writer at a time: while the disk is slow, Update would otherwise queue a new
            // one every time it is called.
            if (Interlocked.Exchange(ref _writing, 1) == 1) return;
            _nextWrite = Clock.Now + WriteSeconds;
            _writtenLevel = level;

            var marker = new SessionMarker
            {
                State = "running",
                Started = _started,
                Seen = Now(),
                Memory = level,
                MemoryText = memory.HasSample ? memory.Last.Describe() : "",
                TopApps = memory.TopApps,
            };
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The flag is cleared in finally, so a write that throws or is skipped after
                // closing never blocks later ticks.
                try { Write(marker); }
                finally { Interlocked.Exchange(ref _writing, 0); }
            });
        }

        /// <summary>
        /// The orderly way out: after this the file says the session ended on purpose, so the
        /// next start does not invent a story about it.
        /// </summary>
        public static void MarkClean()
        {
            if (_path == null) return;
            // Written here, on the thread that is quitting, rather than queued: a worker thread
            // could be stopped part-way or write after the final marker.
            lock (Gate)
            {
                // The flag is set before the final write, under the same lock. Any queued Write
                // that runs later sees it and returns, so "clean" stays the last record.
                // WriteLocked is called directly because Write would now skip.
                _closed = true;
                WriteLocked(new SessionMarker { State = "clean", Started = _started, Seen = Now() });
            }
        }

        /// <summary>
        /// The analysis of the session that came before, once, and only once it is finished.
        ///
        /// Read once: whichever caller comes first takes it, so it is not announced again.
        /// Null until the background analysis has completed.
        /// </summary>
        public static LastSessionReport TakeReport()
        {
            // Null here means either not finished yet or already taken. Callers cannot tell these
            // apart.
            if (_reportTaken) return null;
            var found = _report;
            if (found == null) return null;
            _reportTaken = true;
            return found;
        }

        static volatile LastSessionReport _report;
        static bool _reportTaken;

        static void Analyze(SessionMarker previous, string unityLog)
        {
            try
            {
                var finding = CrashLog.Parse(ReadTail(unityLog));
                var report = LastSession.Explain(previous, finding);
                if (report == null)
                {
                    LastSessionSummary = previous == null ? "No earlier session on record" : "Ended normally";
                    return;
                }

                LastSessionSummary = report.Headline;
                // Empty parts leave doubled newlines. For example, with no advice "H\n\nD" becomes
                // "H\nD", and with neither advice nor details "H\n\n" trims down to "H".
                LastSessionDetails = string.Join("\n", report.Headline, report.Advice, report.Details)
                    .Replace("\n\n", "\n")
                    .Trim();

                if (report.Popup) Log.Warn(report.Headline + (report.Advice.Length > 0 ? " " + report.Advice : ""));
                else Log.Msg(report.Headline);
                if (report.Details.Length > 0) Log.Msg("Last session: " + report.Details);

                // The report is published last. A caller that receives it also sees the summary
                // and details already set.
                _report = report;
            }
            catch (Exception ex)
            {
                LastSessionSummary = "Could not check";
                Log.Warn("Could not check how the last session ended: " + ex.Message);
            }
        }

        /// <summary>
        /// Write the record.
        ///
        /// Called from the game's main thread at the start and from a worker thread via
        /// <see cref="Tick"/>. The lock keeps a write that was queued before
        /// <see cref="MarkClean"/> from landing after it.
        /// </summary>
        static void Write(SessionMarker marker)
        {
            lock (Gate)
            {
                if (_closed) return;
                WriteLocked(marker);
            }
        }

        private static readonly object Gate = new();

        static void WriteLocked(SessionMarker marker)
        {
            // Write-then-move, so a crash in the middle of writing can never leave a half
            // file that says nothing.
            try
            {
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, marker.Format(), Encoding.UTF8);
                // Overwrite replaces the old record in one step rather than deleting it first.
                File.Move(tmp, _path, overwrite: true);
            }
            catch (Exception ex) { Log.WarnOnce("session-write", "Could not write the session file: " + ex.Message); }
        }

        /// <summary>BONELAB's log from the last session, still named Player-prev.log at this point.</summary>
        static string PreviousUnityLog()
        {
            string dir;
            try { dir = UnityEngine.Application.persistentDataPath; }
            catch { dir = null; }
            // Any failure or empty value falls back to the usual LocalLow folder.
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "AppData", "LocalLow", "Stress Level Zero", "BONELAB");
            return Path.Combine(dir, "Player-prev.log");
        }

        /// <summary>The end of a file, without loading the whole thing.</summary>
        static string ReadTail(string path)
        {
            if (!File.Exists(path)) return "";
            // Sharing read, write and delete means the open does not fail while another process
            // still holds the file.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // A 1,000,000-byte log starts at 737,856, which is the size minus 262,144. Anything
            // smaller is read whole.
            var start = Math.Max(0L, stream.Length - LogTailBytes);
            stream.Seek(start, SeekOrigin.Begin);

            // The buffer is sized from the length at open. If the file shrinks, the loop stops
            // early and only the bytes read are decoded.
            var buffer = new byte[stream.Length - start];
            var read = 0;
            while (read < buffer.Length)
            {
                var n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) break;
                read += n;
            }
            return Encoding.UTF8.GetString(buffer, 0, read);
        }

        // The strings written to disk are plain wall-clock.
        static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        private static string _started = "";
    }
}
