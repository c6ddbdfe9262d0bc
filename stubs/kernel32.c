/*
 * Stand-in for the three kernel32.dll functions that ProcessForge calls, for running the command
 * line on Linux. .NET loads it for DllImport("kernel32.dll") as kernel32.dll.so from the app's folder.
 * BOOL is a 4-byte int, as the default bool marshalling expects.
 */
#include <stdint.h>
#include <stdio.h>

/* Same field order and sizes as MEMORYSTATUSEX (ProcessEngine.MemoryStatus). */
typedef struct { uint32_t Length, MemoryLoad; uint64_t TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual; } MemoryStatus;

/* There is no parent Windows console to attach to here. */
int AttachConsole(uint32_t id) { (void)id; return 0; }

/* Fills TotalPhys and AvailPhys (and the load) from this machine's /proc/meminfo. */
int GlobalMemoryStatusEx(MemoryStatus *x)
{
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    char line[256]; unsigned long long kb, total = 0, avail = 0;
    while (fgets(line, sizeof line, f))
    {
        if (sscanf(line, "MemTotal: %llu kB", &kb) == 1) total = kb * 1024;
        else if (sscanf(line, "MemAvailable: %llu kB", &kb) == 1) avail = kb * 1024;
    }
    fclose(f);
    if (!total) return 0;
    x->TotalPhys = total; x->AvailPhys = avail; x->MemoryLoad = (uint32_t)((total - avail) * 100 / total);
    return 1;
}

/* A .NET process handle on Linux names no process, so the counters can't be read: the engine keeps 0. */
int GetProcessIoCounters(void *handle, void *counters) { (void)handle; (void)counters; return 0; }
