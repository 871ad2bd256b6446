/* Stand-in for Windows psapi.dll: GetMappedFileNameW names the file behind a mapped address, read
 * from /proc/<pid>/maps and given in the native form \Device\HarddiskVolume1\<path>. The process
 * handle is the one the kernel32 stand-in's OpenProcess returns (its first field is the pid).
 * Built by .ci/run into libpsapi.so beside the exe. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

uint32_t GetMappedFileNameW(void *h, uint64_t addr, uint16_t *buf, uint32_t size) {
    if (!h || !buf || size == 0) return 0;
    char path[64], line[4096], file[4096];
    snprintf(path, sizeof path, "/proc/%d/maps", *(int *)h);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    uint32_t n = 0;
    while (fgets(line, sizeof line, f)) {
        unsigned long long start, end;
        file[0] = 0;
        if (sscanf(line, "%llx-%llx %*s %*s %*s %*s %4095[^\n]", &start, &end, file) < 2) continue;
        if (addr < start || addr >= end || file[0] != '/') continue;
        char dev[4200];
        snprintf(dev, sizeof dev, "\\Device\\HarddiskVolume1%s", file);
        for (char *c = dev; *c && n + 1 < size; c++) buf[n++] = (uint16_t)(*c == '/' ? '\\' : (unsigned char)*c);
        break;
    }
    buf[n] = 0;
    fclose(f);
    return n;
}
