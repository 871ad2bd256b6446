/* Stand-in for Windows kernel32.dll, the calls the engine makes: MoveFileExW. A delete or move
 * delayed until reboot is recorded, one "source<TAB>target" line (target empty for a delete), in
 * $KERNEL32_PENDING (default /var/lib/kernel32-stub/pending-renames), as Windows keeps them for
 * the next boot; without that flag the move or delete happens at once. Built by .ci/run into
 * libkernel32.so beside the exe. */
#include <errno.h>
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
