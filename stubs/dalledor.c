/* Stand-in for the native Dalledor library (libDalledor.so), which cannot be had here.
 * It keeps what it is given and hands it back, computed from its input: a local importer that
 * writes scenes to disk, a runtime that streams them, views, scene copies. The Dalledor cloud and
 * its API-key licence check are not here: every cloud call is refused. Not thread-safe. */
#include <ctype.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

typedef struct { float x, y; } F2;
typedef struct { float x, y, z; } F3;
typedef struct { float x, y, z, w; } F4;
typedef struct { int32_t x, y, z; } I3;
typedef struct { F4 c[4]; } F44; /* columns */
typedef struct { double m[16]; } D44;
typedef struct { F3 min, max; } AABB;
typedef struct { uint32_t w[5]; } SceneId;

/* ---- client: memory and log functions of the caller ---- */
typedef struct { void *ctx; void *(*alloc)(void *ctx, size_t size, const char *info); void (*dealloc)(void *ctx, void *ptr); } MemoryFunctions;
typedef struct { void *ctx; void (*log)(void *ctx, int level, const char *msg); } LoggerFunctions;
typedef struct { MemoryFunctions mem; LoggerFunctions log; } Client;
enum { LOG_DEBUG, LOG_INFO, LOG_WARNING, LOG_ERROR };
static Client *g_client;

static void *xalloc(size_t n)
{
    void *p = g_client->mem.alloc(g_client->mem.ctx, n ? n : 1, "dalledor-stub");
    memset(p, 0, n ? n : 1);
    return p;
}
static void xfree(void *p) { if (p) g_client->mem.dealloc(g_client->mem.ctx, p); }
static void *xdup(const void *p, size_t n) { void *q; if (!p) return NULL; q = xalloc(n); memcpy(q, p, n); return q; }
static char *xstrdup(const char *s) { return s ? xdup(s, strlen(s) + 1) : NULL; }
/* Grows *p (of *cap elements) to hold at least need elements. */
static void reserve(void **p, uint32_t *cap, uint32_t need, size_t elem)
{
    uint32_t c = *cap ? *cap : 8;
    void *q;
    if (need <= *cap) return;
    while (c < need) c *= 2;
    q = xalloc(c * elem);
    if (*p) memcpy(q, *p, *cap * elem);
    xfree(*p);
    *p = q;
    *cap = c;
}
/* Formats a message into *slot (freeing the old one) and logs it at Error level. */
static void fail(char **slot, const char *fmt, ...)
{
    char buf[1024];
    va_list a;
    va_start(a, fmt);
    vsnprintf(buf, sizeof buf, fmt, a);
    va_end(a);
    if (slot) { xfree(*slot); *slot = xstrdup(buf); }
    g_client->log.log(g_client->log.ctx, LOG_ERROR, buf);
}

void *DalledorClientCreate(const MemoryFunctions *mem, const LoggerFunctions *log)
{
    Client *c = mem->alloc(mem->ctx, sizeof(Client), "client");
    c->mem = *mem;
    c->log = *log;
    g_client = c;
    return c;
}

/* ---- ids, handles and plain defaults ---- */
void DalledorSceneIdToString(SceneId id, char *out)
{
    int i;
    for (i = 0; i < 5; i++) sprintf(out + 8 * i, "%08x", id.w[i]);
}
SceneId DalledorSceneIdInvalid(void) { SceneId id; memset(&id, 0, sizeof id); return id; }
SceneId DalledorSceneIdFromString(const char *s)
{
    SceneId id = DalledorSceneIdInvalid();
    char word[9] = { 0 };
    int i;
    if (!s || strlen(s) != 40) return id;
    for (i = 0; i < 40; i++) if (!isxdigit((unsigned char)s[i])) return id;
    for (i = 0; i < 5; i++) { memcpy(word, s + 8 * i, 8); id.w[i] = (uint32_t)strtoul(word, NULL, 16); }
    return id;
}
int DalledorSceneIdIsValid(SceneId id) { return (id.w[0] | id.w[1] | id.w[2] | id.w[3] | id.w[4]) != 0; }
int32_t DalledorMeshHandleInvalid(void) { return -1; }
int32_t DalledorTextureHandleInvalid(void) { return -1; }

typedef struct { F3 *vertices, *normals, *tangents; F2 *texCoords; F4 *colors; I3 *indices; int32_t *triangleFlags; uint32_t vertexCount, triangleCount; } Mesh;
typedef struct { int32_t format, w, h; const uint8_t *data; uint64_t dataSize; } Texture;
typedef struct { int32_t type; F2 offset, tiling; int32_t wrapMode, filterMode, colorSpace, data; } TextureDescriptor;
typedef struct { uint32_t numAttributes; void *attributes; uint64_t numPoints; void *data; int32_t coordinateSystem; } PointCloud;
typedef struct { TextureDescriptor *textures; uint32_t textureCount; int32_t transparent; } Material;
enum { COLUMN_MAJOR, ROW_MAJOR };
typedef struct { int32_t mesh; Material material; F44 transform; int32_t matrixFormat, triangleWinding; AABB bounds; } Object;
typedef struct { float unitsToMeters; int32_t contentProfile; } SceneProperties;
typedef struct { int32_t zIsUp, rightHanded; const char *xyzFieldString; F3 lasOrigin, rgbScale; const char *utmZone; } FileImportParams;
typedef struct { int32_t importOnly, waitForComputationFinish, append; } ImportSettings;
typedef struct { int32_t parallelTomes, threadsPerComputation, recompute; const char *debugDataDir; void *debugger; ImportSettings settings; } LocalComputeParams;

static F44 identity(void) { F44 m; memset(&m, 0, sizeof m); m.c[0].x = m.c[1].y = m.c[2].z = m.c[3].w = 1; return m; }

void DalledorMeshInit(Mesh *m) { memset(m, 0, sizeof *m); }
void DalledorTextureInit(Texture *t) { memset(t, 0, sizeof *t); }
void DalledorTextureDescriptorInit(TextureDescriptor *t)
{
    memset(t, 0, sizeof *t);
    t->tiling.x = t->tiling.y = 1;
    t->data = -1;
}
void DalledorPointCloudInit(PointCloud *p) { memset(p, 0, sizeof *p); }
void DalledorMaterialInit(Material *m) { memset(m, 0, sizeof *m); }
void DalledorObjectInit(Object *o)
{
    memset(o, 0, sizeof *o);
    o->mesh = -1;
    o->transform = identity();
}
void DalledorScenePropertiesInit(SceneProperties *s) { s->unitsToMeters = 1; s->contentProfile = 0; }
void DalledorFileImportParamsInit(FileImportParams *p)
{
    memset(p, 0, sizeof *p);
    p->rightHanded = 1;
    p->rgbScale.x = p->rgbScale.y = p->rgbScale.z = 1;
}
void DalledorImportSettingsInit(ImportSettings *s) { s->importOnly = 0; s->waitForComputationFinish = 1; s->append = 0; }
void DalledorLocalComputeParamsInit(LocalComputeParams *p)
{
    p->parallelTomes = 1;
    p->threadsPerComputation = 1;
    p->recompute = 0;
    p->debugDataDir = NULL;
    p->debugger = NULL;
}
