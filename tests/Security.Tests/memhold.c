/* Test helper: copies the bytes given in hex (argv[1]) into anonymous executable memory, so they
 * are in the process but not in its file on disk, then waits to be scanned. */
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

int main(int argc, char **argv) {
    if (argc < 2) return 2;
    unsigned char *m = mmap(NULL, 4096, PROT_READ | PROT_WRITE | PROT_EXEC, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (m == MAP_FAILED) return 1;
    for (size_t i = 0; argv[1][2 * i] && argv[1][2 * i + 1]; i++) sscanf(argv[1] + 2 * i, "%2hhx", &m[i]);
    memset(argv[1], 0, strlen(argv[1]));   /* the only copy left is the executable one */
    puts("ready"); fflush(stdout);
    pause();
    return 0;
}
