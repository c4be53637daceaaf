/* Stand-in for the few kernel32 and winmm calls RealView makes (src/RealView/Native/Win32.cs),
 * not Windows: each answers from Linux's own figures (/proc, getpriority/setpriority). The stubs
 * project builds it twice, as kernel32.dll.so and winmm.dll.so, which the .NET loader finds for
 * [DllImport("kernel32.dll")] and [DllImport("winmm.dll")]. A BOOL is a 32-bit int, as the
 * default bool marshalling expects; failures set errno, which SetLastError = true picks up. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/resource.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef uint32_t DWORD;

/* Windows priority classes. */
#define IDLE_PRIORITY_CLASS 0x00000040u
#define BELOW_NORMAL_PRIORITY_CLASS 0x00004000u
#define NORMAL_PRIORITY_CLASS 0x00000020u
#define ABOVE_NORMAL_PRIORITY_CLASS 0x00008000u
#define HIGH_PRIORITY_CLASS 0x00000080u
#define REALTIME_PRIORITY_CLASS 0x00000100u

/* GetCurrentProcess's pseudo handle, as on Windows. */
#define CURRENT_PROCESS ((void *)(intptr_t)-1)

#define TIMERR_NOERROR 0u
#define TIMERR_NOCANDO 97u

typedef struct
{
    DWORD dwLength;
    DWORD dwMemoryLoad;
    uint64_t ullTotalPhys;
    uint64_t ullAvailPhys;
    uint64_t ullTotalPageFile;
    uint64_t ullAvailPageFile;
    uint64_t ullTotalVirtual;
    uint64_t ullAvailVirtual;
    uint64_t ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

typedef struct
{
    DWORD cb;
    DWORD PageFaultCount;
    size_t PeakWorkingSetSize;
    size_t WorkingSetSize;
    size_t QuotaPeakPagedPoolUsage;
    size_t QuotaPagedPoolUsage;
    size_t QuotaPeakNonPagedPoolUsage;
    size_t QuotaNonPagedPoolUsage;
    size_t PagefileUsage;
    size_t PeakPagefileUsage;
    size_t PrivateUsage;
} PROCESS_MEMORY_COUNTERS_EX;

/* Reads "Key:   123 kB" lines of a /proc file; each wanted key's value in bytes. Returns how
 * many of the keys were found. */
static int read_kb_fields(const char *path, const char *const *keys, uint64_t *values, int count)
{
    FILE *file = fopen(path, "r");
    if (file == NULL)
        return 0;
    char line[256];
    int found = 0;
    while (fgets(line, sizeof line, file) != NULL)
    {
        for (int i = 0; i < count; i++)
        {
            size_t length = strlen(keys[i]);
            if (strncmp(line, keys[i], length) == 0 && line[length] == ':')
            {
                values[i] = strtoull(line + length + 1, NULL, 10) * 1024u;
                found++;
            }
        }
    }
    fclose(file);
    return found;
}

/* Only this process can be asked about: the pseudo handle or its own id. */
static int is_own_process(void *process)
{
    return process == CURRENT_PROCESS || process == (void *)(intptr_t)getpid();
}

EXPORT void *GetCurrentProcess(void)
{
    return CURRENT_PROCESS;
}

EXPORT BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *buffer)
{
    if (buffer == NULL || buffer->dwLength != sizeof(MEMORYSTATUSEX))
    {
        errno = EINVAL;
        return 0;
    }
    static const char *const keys[] = {"MemTotal", "MemAvailable", "CommitLimit", "Committed_AS"};
    uint64_t values[4] = {0};
    if (read_kb_fields("/proc/meminfo", keys, values, 4) != 4)
    {
        errno = ENOENT;
        return 0;
    }
    uint64_t total = values[0], available = values[1], commitLimit = values[2], committed = values[3];

    buffer->dwMemoryLoad = total == 0 ? 0 : (DWORD)((total - available) * 100u / total);
    buffer->ullTotalPhys = total;
    buffer->ullAvailPhys = available;
    /* Linux's commit limit and commit charge play the part of Windows' page file. The charge
     * can pass the limit when overcommit allows it; nothing is left then. */
    buffer->ullTotalPageFile = commitLimit;
    buffer->ullAvailPageFile = committed < commitLimit ? commitLimit - committed : 0;
    /* The virtual address space figures are not read by the mod and stay 0. */
    buffer->ullTotalVirtual = buffer->ullAvailVirtual = buffer->ullAvailExtendedVirtual = 0;
    return 1;
}

EXPORT BOOL K32GetProcessMemoryInfo(void *process, PROCESS_MEMORY_COUNTERS_EX *counters, DWORD size)
{
    /* The plain PROCESS_MEMORY_COUNTERS is the EX one without PrivateUsage. */
    const DWORD plainSize = (DWORD)offsetof(PROCESS_MEMORY_COUNTERS_EX, PrivateUsage);
    if (!is_own_process(process) || counters == NULL || size < plainSize)
    {
        errno = EINVAL;
        return 0;
    }
    static const char *const keys[] = {"VmRSS", "VmData"};
    uint64_t values[2] = {0};
    if (read_kb_fields("/proc/self/status", keys, values, 2) != 2)
    {
        errno = ENOENT;
        return 0;
    }
    /* Private bytes are what the process has committed of its own: on Linux its private
     * writable mappings, VmData. The counters the mod does not read (faults, peaks, pools) stay 0. */
    memset(counters, 0, size < sizeof *counters ? size : sizeof *counters);
    counters->cb = size < sizeof *counters ? size : (DWORD)sizeof *counters;
    counters->WorkingSetSize = (size_t)values[0];
    counters->PagefileUsage = (size_t)values[1];
    if (size >= sizeof *counters)
        counters->PrivateUsage = (size_t)values[1];
    return 1;
}

/* Priority classes map to nice values, and back by range. */
static int nice_for_class(DWORD priorityClass, int *nice)
{
    switch (priorityClass)
    {
    case IDLE_PRIORITY_CLASS: *nice = 19; return 1;
    case BELOW_NORMAL_PRIORITY_CLASS: *nice = 10; return 1;
    case NORMAL_PRIORITY_CLASS: *nice = 0; return 1;
    case ABOVE_NORMAL_PRIORITY_CLASS: *nice = -5; return 1;
    case HIGH_PRIORITY_CLASS: *nice = -10; return 1;
    case REALTIME_PRIORITY_CLASS: *nice = -20; return 1;
    default: return 0;
    }
}

static DWORD class_for_nice(int nice)
{
    if (nice <= -20) return REALTIME_PRIORITY_CLASS;
    if (nice <= -10) return HIGH_PRIORITY_CLASS;
    if (nice < 0) return ABOVE_NORMAL_PRIORITY_CLASS;
    if (nice == 0) return NORMAL_PRIORITY_CLASS;
    if (nice < 19) return BELOW_NORMAL_PRIORITY_CLASS;
    return IDLE_PRIORITY_CLASS;
}

EXPORT DWORD GetPriorityClass(void *process)
{
    if (!is_own_process(process))
    {
        errno = EINVAL;
        return 0;
    }
    /* Linux keeps a nice value per thread; the main thread's (its id is the process id) stands
     * for the process. */
    errno = 0;
    int nice = getpriority(PRIO_PROCESS, (id_t)getpid());
    if (nice == -1 && errno != 0)
        return 0;
    return class_for_nice(nice);
}

EXPORT BOOL SetPriorityClass(void *process, DWORD priorityClass)
{
    int nice;
    if (!is_own_process(process) || !nice_for_class(priorityClass, &nice))
    {
        errno = EINVAL;
        return 0;
    }
    /* A Windows priority class covers every thread of the process, so each running thread gets
     * the nice value; threads started later inherit it from the thread that starts them. */
    if (setpriority(PRIO_PROCESS, (id_t)getpid(), nice) != 0)
        return 0; /* errno says why, e.g. EACCES when raising priority is not allowed */
    DIR *tasks = opendir("/proc/self/task");
    if (tasks != NULL)
    {
        struct dirent *entry;
        while ((entry = readdir(tasks)) != NULL)
        {
            if (entry->d_name[0] < '0' || entry->d_name[0] > '9')
                continue;
            setpriority(PRIO_PROCESS, (id_t)strtol(entry->d_name, NULL, 10), nice);
        }
        closedir(tasks);
    }
    return 1;
}

/* Power throttling has no counterpart on Linux: the process is never throttled for being in
 * the background, so the request is already met. */
EXPORT BOOL SetProcessInformation(void *process, int32_t infoClass, void *info, int32_t size)
{
    (void)infoClass;
    if (!is_own_process(process) || info == NULL || size <= 0)
    {
        errno = EINVAL;
        return 0;
    }
    return 1;
}

/* Linux timers already have sub-millisecond resolution, so any period of 1 ms or more is met. */
EXPORT DWORD timeBeginPeriod(DWORD period)
{
    return period == 0 ? TIMERR_NOCANDO : TIMERR_NOERROR;
}

EXPORT DWORD timeEndPeriod(DWORD period)
{
    return period == 0 ? TIMERR_NOCANDO : TIMERR_NOERROR;
}
