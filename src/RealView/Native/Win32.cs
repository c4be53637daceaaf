/*
 * Wraps kernel32 and winmm calls for process priority, power throttling, timer resolution and
 * memory readings. Every public method catches any exception, such as a missing DLL off Windows or
 * a marshalling failure, and returns a neutral result instead: 0, false, or zeroed out-values.
 * BeginTimerPeriod and EndTimerPeriod form a pair, and each successful begin needs one matching
 * end with the same 1 ms period. Memory figures are turned from bytes into whole mebibytes by
 * integer division, so any fraction of a megabyte is dropped.
 */
using System;
using System.Runtime.InteropServices;
using RealView.Core;

namespace RealView.Native
{
    /// <summary>Windows calls with a safe fallback on anything that is not Windows or fails.</summary>
    internal static class Win32
    {
        public const uint NormalPriority = 0x00000020;
        public const uint AboveNormalPriority = 0x00008000;
        public const uint HighPriority = 0x00000080;

        // PROCESS_POWER_THROTTLING_* values (SetProcessInformation).
        private const int ProcessPowerThrottling = 4;
        private const uint PowerThrottlingCurrentVersion = 1;
        private const uint PowerThrottlingExecutionSpeed = 0x1;
        private const uint PowerThrottlingIgnoreTimerResolution = 0x4;

        /// <summary>
        /// Sequential layout keeps the field order and sizes of the native struct. Marshal.SizeOf
        /// of this type, three uints or 12 bytes, is passed to SetProcessInformation as the size
        /// argument.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PowerThrottlingState
        {
            public uint Version;
            public uint ControlMask;
            public uint StateMask;
        }

        /// <summary>
        /// The native call rejects the buffer unless Length holds the struct size, so TryGetMemory
        /// sets it before the call: two uints plus seven ulongs gives 64 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        /// <summary>
        /// The UIntPtr fields follow the pointer size, so the layout matches the native counters in
        /// both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessMemoryCountersEx
        {
            public uint Size;
            public uint PageFaultCount;
            public UIntPtr PeakWorkingSetSize;
            public UIntPtr WorkingSetSize;
            public UIntPtr QuotaPeakPagedPoolUsage;
            public UIntPtr QuotaPagedPoolUsage;
            public UIntPtr QuotaPeakNonPagedPoolUsage;
            public UIntPtr QuotaNonPagedPoolUsage;
            public UIntPtr PagefileUsage;
            public UIntPtr PeakPagefileUsage;
            public UIntPtr PrivateUsage;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetPriorityClass(IntPtr process);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetPriorityClass(IntPtr process, uint priorityClass);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessInformation(
            IntPtr process, int infoClass, ref PowerThrottlingState info, int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool K32GetProcessMemoryInfo(
            IntPtr process, ref ProcessMemoryCountersEx counters, uint size);

        [DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint period);

        [DllImport("winmm.dll")]
        private static extern uint timeEndPeriod(uint period);

        public static uint GetPriority()
        {
            // GetPriorityClass itself returns 0 on failure, so callers get 0 for "unknown" whether
            // the call failed or threw.
            try { return GetPriorityClass(GetCurrentProcess()); }
            catch { return 0; }
        }

        public static bool SetPriority(uint priorityClass)
        {
            try { return SetPriorityClass(GetCurrentProcess(), priorityClass); }
            catch { return false; }
        }

        /// <summary>
        /// Tell Windows to leave our clocks alone in the background / minimised. It is our own
        /// process, so it only ever affects BONELAB.
        /// </summary>
        public static bool SetPowerThrottling(bool allowThrottling)
        {
            try
            {
                // ControlMask picks which throttling policies this call controls, and a zero
                // StateMask for those bits opts the process out of them. With allowThrottling
                // true, ControlMask is 0, which hands both policies back to the system default.
                var state = new PowerThrottlingState
                {
                    Version = PowerThrottlingCurrentVersion,
                    ControlMask = allowThrottling ? 0u
                        : PowerThrottlingExecutionSpeed | PowerThrottlingIgnoreTimerResolution,
                    StateMask = 0
                };
                return SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state,
                    Marshal.SizeOf<PowerThrottlingState>());
            }
            catch { return false; }
        }

        public static bool BeginTimerPeriod()
        {
            // timeBeginPeriod returns 0 on success. Any other code, or an exception, is reported
            // as false.
            try { return timeBeginPeriod(1) == 0; }
            catch { return false; }
        }

        public static void EndTimerPeriod()
        {
            // Failure here cannot be acted on, so it is dropped. The period must equal the one
            // passed to BeginTimerPeriod.
            try { timeEndPeriod(1); } catch { /* ignored */ }
        }

        /// <summary>Physical memory and page file, for the memory warning.</summary>
        public static bool TryGetMemory(out MemorySample sample)
        {
            sample = default;
            try
            {
                var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                if (!GlobalMemoryStatusEx(ref status)) return false;
                // The page file figure in use is total minus available. For example, TotalPhys of
                // 17179869184 bytes divided by 1048576 gives 16384 MB.
                sample = new MemorySample(
                    (long)(status.AvailPhys / (1024UL * 1024)),
                    (long)(status.TotalPhys / (1024UL * 1024)),
                    (long)((status.TotalPageFile - status.AvailPageFile) / (1024UL * 1024)),
                    (long)(status.TotalPageFile / (1024UL * 1024)));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// How much memory this process holds: private bytes (its own memory, what the page file
        /// has to back) and working set (what is in RAM now).
        /// </summary>
        public static bool TryGetProcessMemory(out long privateMb, out long workingSetMb)
        {
            // The outs are zeroed before the try, so every failure path leaves them defined as 0.
            privateMb = workingSetMb = 0;
            try
            {
                var counters = new ProcessMemoryCountersEx
                {
                    Size = (uint)Marshal.SizeOf<ProcessMemoryCountersEx>()
                };
                // counters.Size is passed as the buffer size, which is 80 bytes in a 64-bit
                // process: two uints plus nine 8-byte fields.
                if (!K32GetProcessMemoryInfo(GetCurrentProcess(), ref counters, counters.Size)) return false;
                privateMb = (long)(counters.PrivateUsage.ToUInt64() / (1024UL * 1024));
                workingSetMb = (long)(counters.WorkingSetSize.ToUInt64() / (1024UL * 1024));
                return true;
            }
            catch { return false; }
        }
    }
}
