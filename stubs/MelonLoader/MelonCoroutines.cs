// Stand-in for MelonLoader's coroutine runner, not the real one: the host steps every running
// coroutine once a frame; `yield return null` waits a frame and a yielded IEnumerator runs nested.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelonLoader
{
    public static class MelonCoroutines
    {
        private sealed class Routine
        {
            public readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
            public string Section;
        }

        private static readonly List<Routine> Running = new List<Routine>();

        // The first step runs on the next Step, like every later one.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object Start(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var running = new Routine { Section = MelonBase.SectionOf(Assembly.GetCallingAssembly()) };
            running.Frames.Push(routine);
            lock (Running) Running.Add(running);
            return running;
        }

        public static void Stop(object coroutine)
        {
            lock (Running) Running.Remove(coroutine as Routine);
        }

        // Host control: coroutines still running.
        public static int Count
        {
            get { lock (Running) return Running.Count; }
        }

        // Host control: advance every running coroutine to its next yield, once a frame.
        public static void Step()
        {
            Routine[] routines;
            lock (Running) routines = Running.ToArray();
            foreach (var routine in routines)
            {
                bool stillRunning;
                lock (Running) stillRunning = Running.Contains(routine);
                if (stillRunning && !Advance(routine))
                {
                    Stop(routine);
                }
            }
        }

        // Host control: stop every coroutine, for a fresh start in tests.
        public static void StopAll()
        {
            lock (Running) Running.Clear();
        }

        // Runs the routine to its next frame wait; false once it has finished or failed.
        private static bool Advance(Routine routine)
        {
            while (routine.Frames.Count > 0)
            {
                var top = routine.Frames.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    MelonLogger.WriteError(routine.Section, "Coroutine failed: " + ex);
                    return false;
                }
                if (!more)
                {
                    // The nested routine is done: its caller carries on in the same frame.
                    routine.Frames.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    routine.Frames.Push(nested);
                    continue;
                }
                return true;
            }
            return false;
        }
    }
}
