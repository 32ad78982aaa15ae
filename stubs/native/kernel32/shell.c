/* Stand-in for the kernel32.dll memory query of the shell's PerformanceManager:
   GlobalMemoryStatusEx answers with this machine's memory, read with sysinfo(). */
#include <stdint.h>
#include <sys/sysinfo.h>

typedef struct
{
    uint32_t dwLength;
    uint32_t dwMemoryLoad;
    uint64_t ullTotalPhys;
    uint64_t ullAvailPhys;
    uint64_t ullTotalPageFile;
    uint64_t ullAvailPageFile;
    uint64_t ullTotalVirtual;
    uint64_t ullAvailVirtual;
    uint64_t ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    struct sysinfo info;
    if (status == 0 || sysinfo(&info) != 0)
        return 0;

    uint64_t unit = info.mem_unit ? info.mem_unit : 1;
    status->ullTotalPhys = (uint64_t)info.totalram * unit;
    status->ullAvailPhys = (uint64_t)(info.freeram + info.bufferram) * unit;
    status->ullTotalPageFile = (uint64_t)(info.totalram + info.totalswap) * unit;
    status->ullAvailPageFile = (uint64_t)(info.freeram + info.bufferram + info.freeswap) * unit;
    status->ullTotalVirtual = (uint64_t)1 << 47;
    status->ullAvailVirtual = status->ullTotalVirtual;
    status->ullAvailExtendedVirtual = 0;
    status->dwMemoryLoad = status->ullTotalPhys
        ? (uint32_t)(100 - status->ullAvailPhys * 100 / status->ullTotalPhys) : 0;
    return 1;
}
