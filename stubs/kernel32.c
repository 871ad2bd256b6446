/* Stand-in for Windows kernel32.dll, the calls the engine makes.
 * MoveFileExW: a delete or move delayed until reboot is recorded, one "source<TAB>target" line
 * (target empty for a delete), in $KERNEL32_PENDING (default /var/lib/kernel32-stub/pending-renames),
 * as Windows keeps them for the next boot; without that flag the move or delete happens at once.
 * OpenProcess, VirtualQueryEx, ReadProcessMemory, CloseHandle: a process handle is its pid and an
 * open /proc/<pid>/mem; regions come from /proc/<pid>/maps (file-backed ones as MEM_IMAGE,
 * anonymous ones as MEM_PRIVATE, gaps as MEM_FREE).
 * CreateToolhelp32Snapshot, Process32FirstW, Process32NextW: the process list with parent pids
 * from /proc/<pid>/stat. Built by .ci/run into libkernel32.so beside the exe. */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_DELAY_UNTIL_REBOOT 0x4

/* UTF-16LE (no surrogates beyond the BMP needed for paths here) -> UTF-8 */
static void utf8(const uint16_t *w, char *out, size_t cap) {
    size_t n = 0;
    for (; w && *w && n + 4 < cap; w++) {
        uint16_t c = *w;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

int MoveFileExW(const uint16_t *existing, const uint16_t *newName, uint32_t flags) {
    char from[4096], to[4096];
    if (!existing) return 0;
    utf8(existing, from, sizeof from);
    utf8(newName, to, sizeof to);
    if (flags & MOVEFILE_DELAY_UNTIL_REBOOT) {
        const char *p = getenv("KERNEL32_PENDING");
        if (!p) { mkdir("/var/lib/kernel32-stub", 0755); p = "/var/lib/kernel32-stub/pending-renames"; }
        FILE *f = fopen(p, "a");
        if (!f) return 0;
        fprintf(f, "%s\t%s\n", from, to);
        fclose(f);
        return 1;
    }
    if (!newName) return unlink(from) == 0;
    if (!(flags & MOVEFILE_REPLACE_EXISTING) && access(to, F_OK) == 0) { errno = EEXIST; return 0; }
    return rename(from, to) == 0;
}

/* Every handle starts with the pid (the psapi stand-in reads it) and its kind. */
typedef struct { int pid, kind, fd; } PROC;
enum { KIND_PROCESS = 1, KIND_SNAPSHOT = 2 };

void *OpenProcess(uint32_t access, int inherit, int pid) {
    (void)access; (void)inherit;
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/mem", pid);
    int fd = open(path, O_RDONLY);
    if (fd < 0) return NULL;
    PROC *p = malloc(sizeof *p);
    p->pid = pid; p->kind = KIND_PROCESS; p->fd = fd;
    return p;
}

int CloseHandle(void *h) {
    PROC *p = h;
    if (!p) return 0;
    if (p->kind == KIND_PROCESS) close(p->fd);
    free(p);
    return 1;
}

typedef struct {
    uint64_t BaseAddress, AllocationBase;
    uint32_t AllocationProtect, align1;
    uint64_t RegionSize;
    uint32_t State, Protect, Type, align2;
} MBI;

#define MEM_COMMIT 0x1000
#define MEM_FREE 0x10000
#define MEM_PRIVATE 0x20000
#define MEM_IMAGE 0x1000000
#define USER_END 0x800000000000ULL

static uint32_t protect(const char *perm) {
    int r = perm[0] == 'r', w = perm[1] == 'w', x = perm[2] == 'x';
    if (x) return w ? 0x40 : r ? 0x20 : 0x10;   /* PAGE_EXECUTE_READWRITE / _READ / PAGE_EXECUTE */
    if (w) return 0x04;                          /* PAGE_READWRITE */
    return r ? 0x02 : 0x01;                      /* PAGE_READONLY / PAGE_NOACCESS */
}

size_t VirtualQueryEx(void *h, uint64_t addr, MBI *mbi, uint32_t len) {
    PROC *p = h;
    if (!p || !mbi || len < sizeof(MBI)) return 0;
    char path[64], line[4096], perm[8];
    snprintf(path, sizeof path, "/proc/%d/maps", p->pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t got = 0;
    while (fgets(line, sizeof line, f)) {
        unsigned long long start, end, off;
        unsigned long inode;
        if (sscanf(line, "%llx-%llx %7s %llx %*s %lu", &start, &end, perm, &off, &inode) != 5) continue;
        if (end <= addr) continue;
        if (start >= USER_END) break;   /* like Windows, nothing is reported past user space */
        memset(mbi, 0, sizeof *mbi);
        if (start > addr) {   /* addr lies in a gap before this mapping */
            mbi->BaseAddress = mbi->AllocationBase = addr;
            mbi->RegionSize = start - addr;
            mbi->State = MEM_FREE; mbi->Protect = 0x01;
        } else {
            mbi->BaseAddress = mbi->AllocationBase = start;
            mbi->RegionSize = end - start;
            mbi->State = MEM_COMMIT;
            mbi->AllocationProtect = mbi->Protect = protect(perm);
            mbi->Type = inode != 0 ? MEM_IMAGE : MEM_PRIVATE;
        }
        got = sizeof(MBI);
        break;
    }
    fclose(f);
    return got;
}

int ReadProcessMemory(void *h, uint64_t base, void *buf, size_t size, size_t *read) {
    PROC *p = h;
    if (read) *read = 0;
    if (!p) return 0;
    ssize_t n = pread(p->fd, buf, size, (off_t)base);
    if (n <= 0) return 0;
    if (read) *read = (size_t)n;
    return 1;
}

typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    uint64_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    uint16_t szExeFile[260];
} PROCESSENTRY32W;

typedef struct { int pid, kind, next, count; struct { uint32_t pid, ppid; char comm[32]; } e[]; } SNAP;

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid) {
    (void)flags; (void)pid;
    int cap = 4096;
    SNAP *s = calloc(1, sizeof(SNAP) + cap * sizeof(s->e[0]));
    s->pid = -1; s->kind = KIND_SNAPSHOT;
    DIR *d = opendir("/proc");
    struct dirent *de;
    while (d && (de = readdir(d)) && s->count < cap) {
        if (de->d_name[0] < '0' || de->d_name[0] > '9') continue;
        char path[300], buf[512];
        snprintf(path, sizeof path, "/proc/%s/stat", de->d_name);
        FILE *f = fopen(path, "r");
        if (!f) continue;
        size_t n = fread(buf, 1, sizeof buf - 1, f);
        fclose(f);
        buf[n] = 0;
        char *open = strchr(buf, '('), *close = strrchr(buf, ')');
        if (!open || !close) continue;
        int i = s->count++;
        s->e[i].pid = (uint32_t)atoi(buf);
        snprintf(s->e[i].comm, sizeof s->e[i].comm, "%.*s", (int)(close - open - 1), open + 1);
        s->e[i].ppid = (uint32_t)atoi(close + 4);   /* ") S ppid" */
    }
    if (d) closedir(d);
    return s;
}

static int entry(SNAP *s, PROCESSENTRY32W *pe) {
    if (!s || !pe || s->kind != KIND_SNAPSHOT || s->next >= s->count) return 0;
    int i = s->next++;
    memset(pe, 0, sizeof *pe);
    pe->dwSize = sizeof *pe;
    pe->th32ProcessID = s->e[i].pid;
    pe->th32ParentProcessID = s->e[i].ppid;
    for (int k = 0; s->e[i].comm[k] && k < 259; k++) pe->szExeFile[k] = (unsigned char)s->e[i].comm[k];
    return 1;
}

int Process32FirstW(void *h, PROCESSENTRY32W *pe) { if (h) ((SNAP *)h)->next = 0; return entry(h, pe); }
int Process32NextW(void *h, PROCESSENTRY32W *pe) { return entry(h, pe); }
