/* Stand-in for Windows iphlpapi.dll: GetExtendedTcpTable (TCP_TABLE_OWNER_PID_ALL) answered
 * from Linux /proc/net/tcp and /proc/net/tcp6, the owning pid found through /proc/<pid>/fd.
 * Built by .ci/run into libiphlpapi.so beside the exe. */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define AF_INET_WIN 2
#define AF_INET6_WIN 23
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PARAMETER 87

typedef struct { uint32_t state, localAddr, localPort, remoteAddr, remotePort, pid; } ROW4;
typedef struct { uint8_t localAddr[16]; uint32_t localScope, localPort; uint8_t remoteAddr[16]; uint32_t remoteScope, remotePort, state, pid; } ROW6;

/* Linux tcp_states order (1..11) -> MIB_TCP_STATE */
static const uint32_t mib_state[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

static uint32_t owner_pid(unsigned long inode) {
    char want[64], path[600], link[64];
    snprintf(want, sizeof want, "socket:[%lu]", inode);
    DIR *proc = opendir("/proc");
    if (!proc) return 0;
    struct dirent *p;
    uint32_t found = 0;
    while (!found && (p = readdir(proc))) {
        if (p->d_name[0] < '0' || p->d_name[0] > '9') continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(path);
        if (!fds) continue;
        struct dirent *f;
        while ((f = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n <= 0) continue;
            link[n] = 0;
            if (strcmp(link, want) == 0) { found = (uint32_t)atoi(p->d_name); break; }
        }
        closedir(fds);
    }
    closedir(proc);
    return found;
}

static void hex16(const char *h, uint8_t out[16]) {
    for (int w = 0; w < 4; w++) {
        char word[9]; memcpy(word, h + 8 * w, 8); word[8] = 0;
        uint32_t v = (uint32_t)strtoul(word, NULL, 16);
        memcpy(out + 4 * w, &v, 4);
    }
}

uint32_t GetExtendedTcpTable(void *table, int *size, int sort, int af, int cls, uint32_t reserved) {
    (void)sort; (void)reserved;
    if (!size || (af != AF_INET_WIN && af != AF_INET6_WIN) || cls != 5) return ERROR_INVALID_PARAMETER;
    int v6 = af == AF_INET6_WIN;
    size_t rowsz = v6 ? sizeof(ROW6) : sizeof(ROW4);
    FILE *f = fopen(v6 ? "/proc/net/tcp6" : "/proc/net/tcp", "r");
    char line[512];
    int cap = 64, n = 0;
    uint8_t *rows = malloc(cap * rowsz);
    if (f) {
        if (!fgets(line, sizeof line, f)) line[0] = 0;   /* header */
        while (fgets(line, sizeof line, f)) {
            char local[40], remote[40];
            unsigned lport, rport, st;
            unsigned long inode;
            if (sscanf(line, " %*d: %39[0-9A-Fa-f]:%x %39[0-9A-Fa-f]:%x %x %*s %*s %*s %*d %*d %lu",
                       local, &lport, remote, &rport, &st, &inode) != 6) continue;
            if (n == cap) { cap *= 2; rows = realloc(rows, cap * rowsz); }
            uint32_t state = st < 12 ? mib_state[st] : 0, pid = owner_pid(inode);
            if (v6) {
                ROW6 *r = (ROW6 *)(rows + n * rowsz);
                memset(r, 0, sizeof *r);
                hex16(local, r->localAddr); hex16(remote, r->remoteAddr);
                r->localPort = htons(lport); r->remotePort = htons(rport); r->state = state; r->pid = pid;
            } else {
                ROW4 *r = (ROW4 *)(rows + n * rowsz);
                r->localAddr = (uint32_t)strtoul(local, NULL, 16); r->remoteAddr = (uint32_t)strtoul(remote, NULL, 16);
                r->localPort = htons(lport); r->remotePort = htons(rport); r->state = state; r->pid = pid;
            }
            n++;
        }
        fclose(f);
    }
    /* dwNumEntries, then the rows (each row's alignment is 4) */
    int need = 4 + n * (int)rowsz;
    if (!table || *size < need) { *size = need + 16 * (int)rowsz; free(rows); return ERROR_INSUFFICIENT_BUFFER; }
    memcpy(table, &n, 4);
    memcpy((uint8_t *)table + 4, rows, n * rowsz);
    *size = need;
    free(rows);
    return 0;
}
