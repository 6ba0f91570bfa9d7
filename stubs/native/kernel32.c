/*
 * Stand-in for the Windows kernel32.dll calls the RigRoom agent and desktop make, for Linux.
 * Built with gcc into the program folder as kernel32.dll (stubs/native/NativeStandIns.targets);
 * .NET and Mono load that file for [DllImport("kernel32.dll")].
 *   GetSystemTimes       from /proc/stat (kernel time includes idle time, as on Windows)
 *   GlobalMemoryStatusEx from /proc/meminfo
 *   LocalFree            frees memory handed out by the other stand-ins (malloc)
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;

typedef struct {
    uint32_t low;
    uint32_t high;
} FILETIME;

typedef struct {
    uint32_t length;
    uint32_t memory_load;
    uint64_t total_phys;
    uint64_t avail_phys;
    uint64_t total_page_file;
    uint64_t avail_page_file;
    uint64_t total_virtual;
    uint64_t avail_virtual;
    uint64_t avail_extended_virtual;
} MEMORYSTATUSEX;

static void set_filetime(FILETIME *target, unsigned long long ticks, long hertz)
{
    /* FILETIME counts 100-nanosecond intervals. */
    unsigned long long value = ticks / (unsigned long long)hertz * 10000000ULL
        + ticks % (unsigned long long)hertz * 10000000ULL / (unsigned long long)hertz;
    if (target == NULL) return;
    target->low = (uint32_t)value;
    target->high = (uint32_t)(value >> 32);
}

BOOL GetSystemTimes(FILETIME *idle_time, FILETIME *kernel_time, FILETIME *user_time)
{
    unsigned long long user = 0, nice = 0, system = 0, idle = 0, iowait = 0, irq = 0, softirq = 0, steal = 0;
    long hertz = sysconf(_SC_CLK_TCK);
    FILE *stat = fopen("/proc/stat", "r");
    int fields;
    if (stat == NULL) return 0;
    fields = fscanf(stat, "cpu %llu %llu %llu %llu %llu %llu %llu %llu",
        &user, &nice, &system, &idle, &iowait, &irq, &softirq, &steal);
    fclose(stat);
    if (fields < 4 || hertz <= 0) {
        errno = EIO;
        return 0;
    }

    set_filetime(idle_time, idle + iowait, hertz);
    set_filetime(kernel_time, system + irq + softirq + steal + idle + iowait, hertz);
    set_filetime(user_time, user + nice, hertz);
    return 1;
}

static int read_meminfo(const char *name, uint64_t *kilobytes)
{
    char line[256];
    size_t length = strlen(name);
    int found = 0;
    FILE *meminfo = fopen("/proc/meminfo", "r");
    if (meminfo == NULL) return 0;
    while (fgets(line, sizeof line, meminfo) != NULL) {
        if (strncmp(line, name, length) == 0 && line[length] == ':') {
            found = sscanf(line + length + 1, "%llu", (unsigned long long *)kilobytes) == 1;
            break;
        }
    }
    fclose(meminfo);
    return found;
}

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    uint64_t total = 0, available = 0, free_memory = 0, swap_total = 0, swap_free = 0;
    uint64_t address_space = UINT64_C(1) << 47;
    if (status == NULL || status->length != sizeof(MEMORYSTATUSEX)) {
        errno = EINVAL;
        return 0;
    }
    if (!read_meminfo("MemTotal", &total)) {
        errno = EIO;
        return 0;
    }
    if (!read_meminfo("MemAvailable", &available)) {
        read_meminfo("MemFree", &free_memory);
        available = free_memory;
    }
    read_meminfo("SwapTotal", &swap_total);
    read_meminfo("SwapFree", &swap_free);

    status->total_phys = total * 1024;
    status->avail_phys = available * 1024;
    status->memory_load = total == 0 ? 0 : (uint32_t)((total - available) * 100 / total);
    status->total_page_file = (total + swap_total) * 1024;
    status->avail_page_file = (available + swap_free) * 1024;
    status->total_virtual = address_space;
    status->avail_virtual = address_space;
    status->avail_extended_virtual = 0;
    return 1;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
