/* Stand-in for Windows fwpuclnt.dll (Windows Filtering Platform): engine sessions, sublayers and
 * filters kept in memory. A dynamic session's filters go when the engine is closed. Filters are
 * checked as BFE would (known layer and sublayer, a remote-address condition of the layer's
 * address type) and listed, while the session lives, in $FWP_STATE (default
 * /run/fwpuclnt-stub.<pid>), one "filterId layer address" line each. Built by .ci/run into
 * libfwpuclnt.so beside the exe. */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint16_t *name, *description; } DISPLAY;
typedef struct { uint32_t size; uint8_t *data; } BLOB;
typedef struct { uint32_t type; union { uint64_t u64; uint32_t u32; uint8_t *bytes16; } v; } VALUE;
typedef struct { GUID sessionKey; DISPLAY display; uint32_t flags, txnWait, processId; void *sid; uint16_t *user; int32_t kernelMode; } SESSION;
typedef struct { GUID key; DISPLAY display; uint32_t flags; GUID *providerKey; BLOB providerData; uint16_t weight; } SUBLAYER;
typedef struct { GUID fieldKey; uint32_t matchType; VALUE value; } CONDITION;
typedef struct { uint32_t type; GUID filterType; } ACTION;
typedef struct {
    GUID key; DISPLAY display; uint32_t flags; GUID *providerKey; BLOB providerData;
    GUID layerKey, subLayerKey; VALUE weight; uint32_t numConditions; CONDITION *conditions;
    ACTION action; union { uint64_t raw; GUID ctx; } context; GUID *reserved; uint64_t filterId; VALUE effectiveWeight;
} FILTER;

#define FWP_E_INVALID_PARAMETER 0x80320035u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_LAYER_NOT_FOUND 0x80320005u
#define FWP_E_ALREADY_EXISTS 0x80320009u
#define FWP_UINT32 3
#define FWP_BYTE_ARRAY16_TYPE 11

static const GUID LAYER_V4 = { 0xc38d57d1, 0x05a7, 0x4c33, { 0x90, 0x4f, 0x7f, 0xbc, 0xee, 0xe6, 0x0e, 0x82 } };
static const GUID LAYER_V6 = { 0x4a72393b, 0x319f, 0x44bc, { 0x84, 0xc3, 0xba, 0x54, 0xdc, 0xb3, 0xb6, 0xb4 } };
static const GUID REMOTE_ADDRESS = { 0xb235ae9a, 0x1d64, 0x49b8, { 0xa4, 0x4c, 0x5f, 0xf3, 0xd9, 0x09, 0x50, 0x45 } };

typedef struct { GUID key; uint64_t id; char line[96]; } ENTRY;
typedef struct { GUID sublayers[16]; int nsub; ENTRY *filters; int nfilters; } ENGINE;
static uint64_t next_id = 1;

static int same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

static void write_state(ENGINE *e) {
    char path[256];
    const char *p = getenv("FWP_STATE");
    if (!p) { snprintf(path, sizeof path, "/run/fwpuclnt-stub.%d", (int)getpid()); p = path; }
    if (!e) { unlink(p); return; }
    FILE *f = fopen(p, "w");
    if (!f) return;
    for (int i = 0; i < e->nfilters; i++) fprintf(f, "%s\n", e->filters[i].line);
    fclose(f);
}

uint32_t FwpmEngineOpen0(const void *server, uint32_t authn, void *ident, const SESSION *session, void **handle) {
    (void)server; (void)ident; (void)session;
    if (!handle || authn != 10) return FWP_E_INVALID_PARAMETER;
    *handle = calloc(1, sizeof(ENGINE));
    return 0;
}

uint32_t FwpmEngineClose0(void *handle) {
    ENGINE *e = handle;
    if (!e) return FWP_E_INVALID_PARAMETER;
    free(e->filters);
    free(e);
    write_state(NULL);
    return 0;
}

uint32_t FwpmSubLayerAdd0(void *handle, const SUBLAYER *s, void *sd) {
    ENGINE *e = handle; (void)sd;
    if (!e || !s || e->nsub == 16) return FWP_E_INVALID_PARAMETER;
    for (int i = 0; i < e->nsub; i++) if (same(&e->sublayers[i], &s->key)) return FWP_E_ALREADY_EXISTS;
    e->sublayers[e->nsub++] = s->key;
    return 0;
}

uint32_t FwpmFilterAdd0(void *handle, const FILTER *f, void *sd, uint64_t *id) {
    ENGINE *e = handle; (void)sd;
    if (!e || !f) return FWP_E_INVALID_PARAMETER;
    int v4 = same(&f->layerKey, &LAYER_V4);
    if (!v4 && !same(&f->layerKey, &LAYER_V6)) return FWP_E_LAYER_NOT_FOUND;
    int sub = 0;
    for (int i = 0; i < e->nsub; i++) if (same(&e->sublayers[i], &f->subLayerKey)) sub = 1;
    if (!sub) return FWP_E_SUBLAYER_NOT_FOUND;
    if (f->numConditions != 1 || !f->conditions || !same(&f->conditions[0].fieldKey, &REMOTE_ADDRESS)) return FWP_E_INVALID_PARAMETER;
    const VALUE *v = &f->conditions[0].value;
    char addr[INET6_ADDRSTRLEN];
    if (v4 && v->type == FWP_UINT32) {
        uint32_t be = htonl(v->v.u32);
        inet_ntop(AF_INET, &be, addr, sizeof addr);
    } else if (!v4 && v->type == FWP_BYTE_ARRAY16_TYPE && v->v.bytes16) {
        inet_ntop(AF_INET6, v->v.bytes16, addr, sizeof addr);
    } else return FWP_E_INVALID_PARAMETER;
    for (int i = 0; i < e->nfilters; i++) if (same(&e->filters[i].key, &f->key)) return FWP_E_ALREADY_EXISTS;
    e->filters = realloc(e->filters, (e->nfilters + 1) * sizeof(ENTRY));
    ENTRY *n = &e->filters[e->nfilters++];
    n->key = f->key;
    n->id = next_id++;
    snprintf(n->line, sizeof n->line, "%llu %s %s", (unsigned long long)n->id, v4 ? "ALE_AUTH_CONNECT_V4" : "ALE_AUTH_CONNECT_V6", addr);
    if (id) *id = n->id;
    write_state(e);
    return 0;
}
