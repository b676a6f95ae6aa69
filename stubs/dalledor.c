/* Stand-in for the native Dalledor library (libDalledor.so), which cannot be had here: it keeps what it is
 * given and hands it back. The Dalledor cloud and its API-key licence check are not here: every cloud call
 * is refused. Not thread-safe. */
#include <ctype.h>
#include <stdarg.h>
#include <stddef.h>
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

/* ---- client ---- */
typedef struct { void *ctx; void *(*alloc)(void *ctx, size_t size, const char *info); void (*dealloc)(void *ctx, void *ptr); } MemoryFunctions;
typedef struct { void *ctx; void (*log)(void *ctx, int level, const char *msg); } LoggerFunctions;
typedef struct { MemoryFunctions mem; LoggerFunctions log; } Client;
enum { LOG_ERROR = 3 };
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
/* Room for one more element after n: arrays double from 8 as they fill. */
static void *grow(void *p, uint32_t n, size_t elem)
{
	void *q;
	if (n && (n < 8 || (n & (n - 1)))) return p;
	q = xalloc((n ? 2 * n : 8) * elem);
	if (p) memcpy(q, p, n * elem);
	xfree(p);
	return q;
}
#define PUSH(arr, n) ((arr) = grow((arr), (n), sizeof *(arr)), &(arr)[(n)++])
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

/* ---- ids, handles, defaults ---- */
void DalledorSceneIdToString(SceneId id, char *out)
{
	int i;
	for (i = 0; i < 5; i++) sprintf(out + 8 * i, "%08x", id.w[i]);
}
SceneId DalledorSceneIdInvalid(void) { SceneId id; memset(&id, 0, sizeof id); return id; }
SceneId DalledorSceneIdFromString(const char *s)
{
	SceneId id = DalledorSceneIdInvalid();
	int i;
	if (!s || strlen(s) != 40 || strspn(s, "0123456789abcdefABCDEF") != 40) return id;
	for (i = 0; i < 5; i++) sscanf(s + 8 * i, "%8x", &id.w[i]);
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
	p->parallelTomes = p->threadsPerComputation = 1;
	p->recompute = 0;
	p->debugDataDir = p->debugger = NULL;
}

/* ---- scenes: what the importer writes and the runtime reads ---- */
typedef struct { uint32_t nv, nt; F3 *pos, *nrm, *tan; F2 *uv; I3 *tri; } SMesh;
typedef struct { uint64_t size; int32_t format, w, h, type, colorSpace; uint8_t *data; } STex; /* type, colorSpace: from its objects */
typedef struct { int32_t mesh, transparent, winding; uint32_t ntex; F44 xf; AABB bounds; TextureDescriptor *tex; } SObj;
typedef struct {
	SceneProperties props;
	uint32_t nmesh, ntex, nobj, nid, nparams;
	SMesh *mesh; STex *tex; SObj *obj; SceneId *id;
	char *params; /* computation parameters: ,"name":value ... */
} Scene;
static const char SCENE_FILE[] = "scene.dalledor";
static const uint32_t MAGIC = 0x52444c44;

static void free_scene(Scene *d)
{
	uint32_t i;
	for (i = 0; i < d->nmesh; i++) { xfree(d->mesh[i].pos); xfree(d->mesh[i].nrm); xfree(d->mesh[i].tan); xfree(d->mesh[i].uv); xfree(d->mesh[i].tri); }
	for (i = 0; i < d->ntex; i++) xfree(d->tex[i].data);
	for (i = 0; i < d->nobj; i++) xfree(d->obj[i].tex);
	xfree(d->mesh); xfree(d->tex); xfree(d->obj); xfree(d->id); xfree(d->params);
	memset(d, 0, sizeof *d);
}

static void add_params(Scene *d, const char *text, size_t n)
{
	char *p = xalloc(d->nparams + n + 1);
	if (d->params) memcpy(p, d->params, d->nparams);
	memcpy(p + d->nparams, text, n);
	xfree(d->params);
	d->params = p;
	d->nparams += n;
}
/* Reads or writes a scene file, the same calls for both; the bytes written (not read) hash into a SceneId. */
typedef struct { FILE *f; int rd, ok; SceneId h; } Ser;
static void io(Ser *s, void *p, size_t n)
{
	size_t i;
	int k;
	if (!n || !s->ok) return;
	if (s->rd ? fread(p, 1, n, s->f) != n : fwrite(p, 1, n, s->f) != n) s->ok = 0;
	for (i = 0; !s->rd && i < n; i++) for (k = 0; k < 5; k++) s->h.w[k] = (s->h.w[k] ^ ((uint8_t *)p)[i]) * (16777619u + 2 * k);
}
static void io_array(Ser *s, void **p, size_t n)
{
	uint8_t has = *p != NULL;
	io(s, &has, 1);
	if (s->rd) *p = has && s->ok ? xalloc(n) : NULL;
	if (*p) io(s, *p, n);
}
/* Reading appends to d, the handles read renumbered after d's own. */
#define ITEM(arr, n, i) (s->rd ? PUSH(arr, n) : &(arr)[i])
static void io_scene(Ser *s, Scene *d)
{
	uint32_t i, k, magic = MAGIC, meshes = s->rd ? d->nmesh : 0, textures = s->rd ? d->ntex : 0;
	uint32_t n[5] = { d->nmesh, d->ntex, d->nobj, d->nid, d->nparams };
	char *params = d->params;
	io(s, &magic, 4);
	io(s, &d->props, sizeof d->props);
	io(s, n, sizeof n);
	if (magic != MAGIC) s->ok = 0;
	io_array(s, (void **)&params, n[4] + 1);
	if (s->rd && params) { add_params(d, params, n[4]); xfree(params); }
	for (i = 0; s->ok && i < n[3]; i++) io(s, ITEM(d->id, d->nid, i), sizeof(SceneId));
	for (i = 0; s->ok && i < n[0]; i++) {
		SMesh *m = ITEM(d->mesh, d->nmesh, i);
		io(s, m, 8);
		io_array(s, (void **)&m->pos, m->nv * sizeof(F3)); io_array(s, (void **)&m->nrm, m->nv * sizeof(F3));
		io_array(s, (void **)&m->tan, m->nv * sizeof(F3)); io_array(s, (void **)&m->uv, m->nv * sizeof(F2));
		io_array(s, (void **)&m->tri, m->nt * sizeof(I3));
	}
	for (i = 0; s->ok && i < n[1]; i++) {
		STex *t = ITEM(d->tex, d->ntex, i);
		io(s, t, offsetof(STex, data));
		io_array(s, (void **)&t->data, t->size);
	}
	for (i = 0; s->ok && i < n[2]; i++) {
		SObj *o = ITEM(d->obj, d->nobj, i);
		io(s, o, offsetof(SObj, tex));
		io_array(s, (void **)&o->tex, o->ntex * sizeof(TextureDescriptor));
		for (k = 0; s->rd && s->ok && k < o->ntex; k++) o->tex[k].data += textures;
		o->mesh += meshes;
	}
}
static int is_dir(const char *path) { struct stat st; return path && stat(path, &st) == 0 && S_ISDIR(st.st_mode); }
/* A local scene is one file, or a folder holding that file. */
static int read_scene(const char *path, Scene *d)
{
	char file[4096];
	Ser s = { NULL, 1, 1, { { 0 } } };
	snprintf(file, sizeof file, is_dir(path) ? "%s/%s" : "%s", path ? path : "", SCENE_FILE);
	if (!(s.f = fopen(file, "rb"))) return 0;
	io_scene(&s, d);
	fclose(s.f);
	return s.ok;
}
/* Writes the scene to a file, or to a folder (created with its parents) holding it. */
static int write_scene(Scene *d, const char *path, int folder, SceneId *id)
{
	char file[4096];
	size_t i;
	Ser s = { NULL, 0, 1, { { 1, 2, 3, 4, 5 } } };
	if (!path || !*path) return 0;
	snprintf(file, sizeof file, "%s", path);
	for (i = 1; folder && file[i]; i++) if (file[i] == '/') { file[i] = 0; mkdir(file, 0777); file[i] = '/'; }
	if (folder) { mkdir(file, 0777); snprintf(file + strlen(file), sizeof file - strlen(file), "/%s", SCENE_FILE); }
	if (!(s.f = fopen(file, "wb"))) return 0;
	io_scene(&s, d);
	if (fclose(s.f) != 0) s.ok = 0;
	if (s.ok && id) *id = s.h;
	return s.ok;
}
/* ---- importer ---- */
enum { DONE = 0, WRITE_ERROR = 3, PERMISSION_ERROR = 4, INPUT_READ_ERROR = 8, PARAMETER_ERROR = 9 };
enum { STATE_ERROR = 2 };
static const char REFUSED[] = "API key refused: this stand-in has no Dalledor cloud and no licence service";
typedef struct { Scene d; int cloud, state, pending; char *to, *error; SceneId id; } Importer; /* to: where Finish writes */

static Importer *new_importer(int cloud)
{
	Importer *imp = xalloc(sizeof *imp);
	imp->cloud = cloud; /* a cloud import is refused at Finish */
	DalledorScenePropertiesInit(&imp->d.props);
	return imp;
}
void *DalledorCloudImporterCreate(Client *c, const char *apiKey, const char *name, const ImportSettings *s) { return new_importer(1); }
void *DalledorFileImporterCreate(Client *c, const char *path, const char *result, const LocalComputeParams *p)
{
	Importer *imp = new_importer(0);
	imp->to = xstrdup(p->settings.importOnly ? path : result);
	if (p->settings.append) read_scene(path, &imp->d);
	return imp;
}
void DalledorDestroyImporter(Importer *imp)
{
	free_scene(&imp->d);
	xfree(imp->to); xfree(imp->error); xfree(imp);
}
void *DalledorGetInputScene(Importer *imp) { return imp; }
int DalledorGetInputSceneState(Importer *imp) { return imp->state; }

/* The first input error is what Finish answers. */
static void pend(Importer *imp, int status, const char *what, const char *arg)
{
	if (imp->pending) return;
	imp->pending = status;
	fail(&imp->error, "%s: %s", what, arg ? arg : "");
}

int32_t DalledorInsertMesh(Importer *imp, const Mesh *m)
{
	SMesh *s = PUSH(imp->d.mesh, imp->d.nmesh);
	s->nv = m->vertexCount; s->nt = m->triangleCount;
	s->pos = xdup(m->vertices, s->nv * sizeof(F3));
	s->nrm = xdup(m->normals, s->nv * sizeof(F3));
	s->tan = xdup(m->tangents, s->nv * sizeof(F3));
	s->uv = xdup(m->texCoords, s->nv * sizeof(F2));
	s->tri = xdup(m->indices, s->nt * sizeof(I3));
	return imp->d.nmesh - 1;
}
int32_t DalledorInsertTexture(Importer *imp, const Texture *t)
{
	STex *s = PUSH(imp->d.tex, imp->d.ntex);
	s->format = t->format; s->w = t->w; s->h = t->h; s->size = t->dataSize;
	s->data = xdup(t->data, t->dataSize);
	return imp->d.ntex - 1;
}
static F44 transpose(F44 m)
{
	F44 r;
	int i, k;
	for (i = 0; i < 4; i++) for (k = 0; k < 4; k++) (&r.c[i].x)[k] = (&m.c[k].x)[i];
	return r;
}
void DalledorInsertObject(Importer *imp, const Object *o)
{
	TextureDescriptor *t = o->material.textures;
	uint32_t i, n = o->material.textureCount;
	SObj *s;
	int bad = o->mesh < 0 || (uint32_t)o->mesh >= imp->d.nmesh;
	for (i = 0; i < n; i++) bad |= t[i].data < 0 || (uint32_t)t[i].data >= imp->d.ntex;
	if (bad) { imp->state = STATE_ERROR; return; }
	for (i = 0; i < n; i++) { imp->d.tex[t[i].data].type = t[i].type; imp->d.tex[t[i].data].colorSpace = t[i].colorSpace; }
	s = PUSH(imp->d.obj, imp->d.nobj);
	s->mesh = o->mesh; s->transparent = o->material.transparent; s->winding = o->triangleWinding; s->ntex = n;
	s->tex = xdup(t, n * sizeof *t);
	s->xf = o->matrixFormat == ROW_MAJOR ? transpose(o->transform) : o->transform;
	s->bounds = o->bounds;
}
void DalledorInsertScene(Importer *imp, SceneId id)
{
	if (DalledorSceneIdIsValid(id)) *PUSH(imp->d.id, imp->d.nid) = id;
	else imp->state = STATE_ERROR;
}
void DalledorSetSceneProperties(Importer *imp, const SceneProperties *p) { imp->d.props = *p; }

static void set_param(Importer *imp, const char *fmt, const char *name, ...)
{
	char b[1024];
	va_list a;
	va_start(a, name);
	snprintf(b, sizeof b, ",\"%s\":", name);
	vsnprintf(b + strlen(b), sizeof b - strlen(b), fmt, a);
	va_end(a);
	add_params(&imp->d, b, strlen(b));
}
void DalledorSetComputationParameterFloat(Importer *imp, const char *name, double v) { set_param(imp, "%.17g", name, v); }
void DalledorSetComputationParameterBool(Importer *imp, const char *name, int v) { set_param(imp, "%s", name, v ? "true" : "false"); }
void DalledorSetComputationParameterInt(Importer *imp, const char *name, int v) { set_param(imp, "%d", name, v); }
void DalledorSetComputationParameterString(Importer *imp, const char *name, const char *v) { set_param(imp, "\"%s\"", name, v); }

/* Returns the end of the JSON value at p, or NULL when it does not parse. */
static const char *skip_ws(const char *p) { while (isspace((unsigned char)*p)) p++; return p; }
static const char *json_string(const char *p)
{
	if (*p++ != '"') return NULL;
	for (; *p != '"'; p++) if ((unsigned char)*p < 32 || (*p == '\\' && !*++p)) return NULL;
	return p + 1;
}
static const char *json_value(const char *p)
{
	char *end;
	p = skip_ws(p);
	if (*p == '"') return json_string(p);
	if (*p == '{' || *p == '[') {
		char close = *p == '{' ? '}' : ']';
		if (*(p = skip_ws(p + 1)) == close) return p + 1;
		for (;;) {
			if (close == '}') {
				if (!(p = json_string(skip_ws(p))) || *(p = skip_ws(p)) != ':') return NULL;
				p++;
			}
			if (!(p = json_value(p))) return NULL;
			if (*(p = skip_ws(p)) == close) return p + 1;
			if (*p++ != ',') return NULL;
		}
	}
	if (!strncmp(p, "true", 4) || !strncmp(p, "null", 4)) return p + 4;
	if (!strncmp(p, "false", 5)) return p + 5;
	strtod(p, &end);
	return end == p ? NULL : end;
}
void DalledorSetComputationParametersJson(Importer *imp, const char *json)
{
	const char *begin = json ? skip_ws(json) : "", *end = *begin == '{' ? json_value(begin) : NULL;
	if (!end || *skip_ws(end)) { pend(imp, PARAMETER_ERROR, "computation parameters are not a JSON object", json); return; }
	begin = skip_ws(begin + 1);
	if (*begin == '}') return;
	add_params(&imp->d, ",", 1);
	add_params(&imp->d, begin, end - 1 - begin);
}

static void extend(AABB *b, F3 p)
{
	int k;
	for (k = 0; k < 3; k++) {
		float v = (&p.x)[k], *lo = &b->min.x + k, *hi = &b->max.x + k;
		if (v < *lo) *lo = v;
		if (v > *hi) *hi = v;
	}
}
static F3 to_scene(F3 a, const FileImportParams *p)
{
	F3 r = a;
	if (p->zIsUp) { r.y = a.z; r.z = -a.y; }
	if (!p->rightHanded) r.z = -r.z;
	return r;
}
static int32_t obj_index(char **s, uint32_t n)
{
	long i = strtol(*s, s, 10);
	return i < 0 ? (int32_t)(n + i) : (int32_t)i - 1;
}
/* An OBJ file as one mesh and one object: a vertex per face corner, polygons fanned into triangles. */
static int read_obj(Importer *imp, const char *path, const FileImportParams *p)
{
	FILE *f = path ? fopen(path, "r") : NULL;
	char line[4096], *q;
	F3 *v = NULL, *vn = NULL; F2 *vt = NULL; I3 *c = NULL, *tri = NULL; /* c: v, vt, vn of each corner */
	uint32_t nv = 0, nvt = 0, nvn = 0, nc = 0, nt = 0, i;
	int ok = f != NULL;
	while (ok && fgets(line, sizeof line, f)) {
		if (!strncmp(line, "v ", 2)) { F3 *o = PUSH(v, nv); sscanf(line + 2, "%f %f %f", &o->x, &o->y, &o->z); }
		else if (!strncmp(line, "vt ", 3)) { F2 *t = PUSH(vt, nvt); sscanf(line + 3, "%f %f", &t->x, &t->y); }
		else if (!strncmp(line, "vn ", 3)) { F3 *n = PUSH(vn, nvn); sscanf(line + 3, "%f %f %f", &n->x, &n->y, &n->z); }
		else if (!strncmp(line, "f ", 2)) {
			int32_t corner[3], count;
			for (q = line + 2, count = 0; *(q = (char *)skip_ws(q)); count++) {
				I3 *k = PUSH(c, nc);
				k->x = obj_index(&q, nv); k->y = k->z = -1;
				if (*q == '/' && *++q != '/') k->y = obj_index(&q, nvt);
				if (*q == '/') { q++; k->z = obj_index(&q, nvn); }
				if (k->x < 0 || k->x >= (int32_t)nv || k->y < -1 || k->y >= (int32_t)nvt || k->z < -1 || k->z >= (int32_t)nvn) { ok = 0; break; }
				corner[count < 2 ? count : 2] = nc - 1;
				if (count >= 2) { I3 *t = PUSH(tri, nt); t->x = corner[0]; t->y = corner[1]; t->z = corner[2]; corner[1] = corner[2]; }
			}
		}
	}
	if (f) fclose(f);
	if (ok) {
		SMesh *m = PUSH(imp->d.mesh, imp->d.nmesh);
		SObj *o = PUSH(imp->d.obj, imp->d.nobj);
		m->nv = nc; m->nt = nt; m->tri = tri; tri = NULL;
		m->pos = xalloc(nc * sizeof(F3));
		if (nvt) m->uv = xalloc(nc * sizeof(F2));
		if (nvn) m->nrm = xalloc(nc * sizeof(F3));
		for (i = 0; i < nc; i++) {
			m->pos[i] = to_scene(v[c[i].x], p);
			if (m->uv && c[i].y >= 0) m->uv[i] = vt[c[i].y];
			if (m->nrm && c[i].z >= 0) m->nrm[i] = to_scene(vn[c[i].z], p);
			if (i == 0) o->bounds.min = o->bounds.max = m->pos[0];
			extend(&o->bounds, m->pos[i]);
		}
		for (i = 0; !p->rightHanded && i < nt; i++) { int32_t s = m->tri[i].y; m->tri[i].y = m->tri[i].z; m->tri[i].z = s; }
		o->mesh = imp->d.nmesh - 1;
		o->xf = identity();
	}
	xfree(v); xfree(vt); xfree(vn); xfree(c); xfree(tri);
	return ok;
}

void DalledorImportFromFile(Importer *imp, int type, const char *path, const FileImportParams *p)
{
	size_t n = path ? strlen(path) : 0;
	if (type == 0) type = n > 4 && !strcasecmp(path + n - 4, ".obj") ? 2 : 1;
	if (type == 2) { if (!read_obj(imp, path, p)) pend(imp, INPUT_READ_ERROR, "cannot read OBJ file", path); }
	else if (type == 1) { if (!read_scene(path, &imp->d)) pend(imp, INPUT_READ_ERROR, "cannot read Dalledor repository", path); }
	else pend(imp, INPUT_READ_ERROR, type == 3 ? "cannot read LAS files" : "cannot read XYZ files", path);
}
int DalledorImportFinish(Importer *imp, int waitForCompletion)
{
	SceneId id;
	if (imp->pending) return imp->pending;
	if (imp->cloud) { fail(&imp->error, "%s", REFUSED); return PERMISSION_ERROR; }
	if (!write_scene(&imp->d, imp->to, 1, &id)) { fail(&imp->error, "cannot write scene: %s", imp->to ? imp->to : ""); return WRITE_ERROR; }
	imp->id = id;
	return DONE;
}
const char *DalledorImportGetError(Importer *imp) { return imp->error; }
SceneId DalledorImportGetSceneId(Importer *imp) { return imp->id; }
const char *DalledorImportGetLocator(Importer *imp) { return ""; }

/* ---- runtime: textures, then the materials that use them, then meshes ---- */
enum { MATERIAL, TEXTURE, MESH }; /* AssetType */
enum { CONNECTED, CONNECTION_ERROR = 2 };
typedef struct { int state; void *id; } Asset; /* state: 0 not queued, 1 queued, 2 loaded */
typedef struct Runtime Runtime;
typedef struct RScene { struct RScene *next; Runtime *rt; Scene d; F44 xf; int status; Asset *a[3]; } RScene;
typedef struct Job { struct Job *next; Runtime *rt; RScene *s; int type, handed; uint32_t index; void *id; } Job;
struct Runtime { RScene *scenes; Job *loads, *unloads; };
typedef struct { uint32_t width, height; int32_t format, colorSpace; uint32_t numMipLevels, dataByteSize; int32_t type; uint32_t metaDataByteSize; } TextureInfo;
typedef struct { int32_t transparent; void *texture[4]; } MaterialInfo;
typedef struct { uint8_t *ptr; uint32_t capacity, size, stride, flags; } ElementBuffer;
typedef struct { uint8_t *ptr; uint32_t size, flags; } ByteBuffer;
typedef struct { AABB bounds; int32_t numLodLevels; float unitsToMeters; D44 ecefToLocal, localToEcef; } SceneInfo;
typedef struct { int32_t resourceLoadsActive, resourceLoadsPending, residentTiles, residentTilesLoaded, assetLoadsPending; } StreamingState;

void *DalledorRuntimeCreate(Client *c, uint32_t env, uint32_t flags) { return xalloc(sizeof(Runtime)); }
static void queue(Job **list, Runtime *rt, RScene *s, int type, uint32_t index, void *id)
{
	Job *j = xalloc(sizeof *j);
	while (*list) list = &(*list)->next;
	*list = j;
	j->rt = rt; j->s = s; j->type = type; j->index = index; j->id = id;
	if (s) s->a[type][index].state = 1; /* unloads have no scene */
}
static void unlink_job(Job **list, Job *j) { while (*list != j) list = &(*list)->next; *list = j->next; xfree(j); }
static Job *next_job(Job *j) { for (; j && j->handed; j = j->next); if (j) j->handed = 1; return j; }
void DalledorRuntimeDestroy(Runtime *rt)
{
	RScene *s;
	for (s = rt->scenes; s; s = s->next) s->rt = NULL;
	while (rt->loads) unlink_job(&rt->loads, rt->loads);
	while (rt->unloads) unlink_job(&rt->unloads, rt->unloads);
	xfree(rt);
}
static RScene *add_scene(Runtime *rt, int status)
{
	RScene *s = xalloc(sizeof *s), **at = &rt->scenes;
	while (*at) at = &(*at)->next;
	*at = s;
	s->rt = rt; s->status = status; s->xf = identity();
	return s;
}
static uint32_t count(RScene *s, int type) { return type == MATERIAL ? s->d.nobj : type == TEXTURE ? s->d.ntex : s->d.nmesh; }
void *DalledorSceneCreateLocal(Runtime *rt, const char *path)
{
	RScene *s = add_scene(rt, CONNECTED);
	int t;
	if (!read_scene(path, &s->d)) { free_scene(&s->d); s->status = CONNECTION_ERROR; fail(NULL, "cannot open scene: %s", path ? path : ""); }
	for (t = 0; t < 3; t++) s->a[t] = xalloc(count(s, t) * sizeof(Asset));
	return s;
}
void DalledorSceneDestroy(RScene *s)
{
	Runtime *rt = s->rt;
	Job *j, *n;
	RScene **at;
	uint32_t i;
	int t;
	if (rt) {
		for (t = 0; t < 3; t++) for (i = 0; i < count(s, t); i++) if (s->a[t][i].state == 2) queue(&rt->unloads, rt, NULL, t, 0, s->a[t][i].id);
		for (j = rt->loads; j; j = n) { n = j->next; if (j->s == s) unlink_job(&rt->loads, j); }
		for (at = &rt->scenes; *at != s; at = &(*at)->next);
		*at = s->next;
	}
	free_scene(&s->d);
	xfree(s->a[0]); xfree(s->a[1]); xfree(s->a[2]); xfree(s);
}
int DalledorSceneGetConnectionStatus(RScene *s) { return s->status; }
void DalledorSceneSetTransform(RScene *s, const F44 *m) { s->xf = *m; }
void DalledorSceneGetInfo(RScene *s, SceneInfo *info)
{
	uint32_t i;
	memset(info, 0, sizeof *info);
	for (i = 0; i < s->d.nobj; i++) {
		if (i == 0) info->bounds = s->d.obj[0].bounds;
		extend(&info->bounds, s->d.obj[i].bounds.min);
		extend(&info->bounds, s->d.obj[i].bounds.max);
	}
	info->numLodLevels = 1;
	info->unitsToMeters = s->d.props.unitsToMeters;
	for (i = 0; i < 16; i += 5) info->ecefToLocal.m[i] = info->localToEcef.m[i] = 1;
}

void DalledorRuntimeUpdate(Runtime *rt)
{
	RScene *s;
	uint32_t i, k;
	for (s = rt->scenes; s; s = s->next) {
		for (i = 0; i < s->d.ntex; i++) if (!s->a[TEXTURE][i].state) queue(&rt->loads, rt, s, TEXTURE, i, NULL);
		for (i = 0; i < s->d.nobj; i++) {
			SObj *o = &s->d.obj[i];
			for (k = 0; k < o->ntex && s->a[TEXTURE][o->tex[k].data].state == 2; k++);
			if (k == o->ntex && !s->a[MATERIAL][i].state) queue(&rt->loads, rt, s, MATERIAL, i, NULL);
			if (s->a[MATERIAL][i].state && !s->a[MESH][o->mesh].state) queue(&rt->loads, rt, s, MESH, o->mesh, NULL);
		}
	}
}
void *DalledorRuntimeNextAssetLoad(Runtime *rt) { return next_job(rt->loads); }
void *DalledorRuntimeNextAssetUnload(Runtime *rt) { return next_job(rt->unloads); }
static int loaded(RScene *s, uint32_t i) { return s->a[MATERIAL][i].state == 2 && s->a[MESH][s->d.obj[i].mesh].state == 2; }
void DalledorRuntimeGetStreamingState(Runtime *rt, StreamingState *st)
{
	RScene *s;
	Job *j;
	uint32_t i;
	memset(st, 0, sizeof *st);
	for (j = rt->loads; j; j = j->next) st->assetLoadsPending++;
	for (s = rt->scenes; s; s = s->next) for (i = 0; s->status == CONNECTED && i < s->d.nobj; i++) { st->residentTiles++; st->residentTilesLoaded += loaded(s, i); }
}

int DalledorAssetLoadGetType(Job *j) { return j->type; }
void DalledorAssetLoadGetTextureInfo(Job *j, TextureInfo *info)
{
	STex *t = &j->s->d.tex[j->index];
	memset(info, 0, sizeof *info);
	info->width = t->w; info->height = t->h; info->format = t->format; info->colorSpace = t->colorSpace;
	info->numMipLevels = 1; info->dataByteSize = (uint32_t)t->size; info->type = t->type;
}
void DalledorAssetLoadGetMaterialInfo(Job *j, MaterialInfo *info)
{
	SObj *o = &j->s->d.obj[j->index];
	uint32_t k;
	memset(info, 0, sizeof *info);
	info->transparent = o->transparent;
	for (k = 0; k < o->ntex; k++) if (o->tex[k].type >= 0 && o->tex[k].type < 4) info->texture[o->tex[k].type] = j->s->a[TEXTURE][o->tex[k].data].id;
}
void DalledorAssetLoadGetMeshInfo(Job *j, uint32_t *info) { info[0] = j->s->d.mesh[j->index].nv; info[1] = j->s->d.mesh[j->index].nt * 3; }
void DalledorAssetLoadGetTextureData(Job *j, const ByteBuffer *b)
{
	STex *t = &j->s->d.tex[j->index];
	memcpy(b->ptr, t->data, t->size < b->size ? t->size : b->size);
}
/* Copies n elements of size bytes into the buffer, up to its capacity, element size and stride. */
static void copy_elements(const ElementBuffer *b, const void *src, uint32_t size, uint32_t n)
{
	uint32_t i, stride = b->stride ? b->stride : b->size;
	for (i = 0; b->ptr && src && i < n && i < b->capacity; i++) memcpy(b->ptr + i * stride, (const uint8_t *)src + i * size, size < b->size ? size : b->size);
}
void DalledorAssetLoadGetMeshData(Job *j, const ElementBuffer *attributes, int count, const ElementBuffer *indices)
{
	SMesh *m = &j->s->d.mesh[j->index];
	const void *src[4] = { m->pos, m->uv, m->nrm, m->tan };
	uint32_t i, size[4] = { sizeof(F3), sizeof(F2), sizeof(F3), sizeof(F3) };
	for (i = 0; i < (uint32_t)count && i < 4; i++) copy_elements(&attributes[i], src[i], size[i], m->nv);
	copy_elements(indices, m->tri, 4, m->nt * 3); /* little-endian: 16-bit indices take the low half */
}
void DalledorAssetLoadFinish(Job *j, void *id)
{
	j->s->a[j->type][j->index].state = 2;
	j->s->a[j->type][j->index].id = id;
	unlink_job(&j->rt->loads, j);
}
int DalledorAssetUnloadGetType(Job *j) { return j->type; }
void *DalledorAssetUnloadGetUserId(Job *j) { return j->id; }
void DalledorAssetUnloadFinish(Job *j) { unlink_job(&j->rt->unloads, j); }

/* The Dalledor cloud is not here: its scenes cannot connect. */
void *DalledorSceneCreate(Runtime *rt, const char *apiKey, const char *locator) { fail(NULL, "%s", REFUSED); return add_scene(rt, CONNECTION_ERROR); }
void *DalledorSceneCreatePublic(Runtime *rt, const char *link) { return DalledorSceneCreate(rt, NULL, link); }

/* ---- views ---- */
typedef struct { int32_t type; F3 center; float radius; } FilterShape; /* Sphere, or Cylinder along y */
typedef struct { void *mesh, *material; F44 transform; } Renderable;
typedef struct { Runtime *rt; int camera, depth, filter; F44 clip; FilterShape shape; RScene *at; uint32_t i; } View;
static F4 xform(const F44 *m, F4 p)
{
	F4 r;
	int i, k;
	for (i = 0; i < 4; i++) for ((&r.x)[i] = 0, k = 0; k < 4; k++) (&r.x)[i] += (&m->c[k].x)[i] * (&p.x)[k];
	return r;
}
static int meets(const FilterShape *f, AABB b)
{
	float d = 0, e;
	int k;
	for (k = 0; k < 3; k++) {
		float c = (&f->center.x)[k], lo = (&b.min.x)[k], hi = (&b.max.x)[k];
		e = c < lo ? lo - c : c > hi ? c - hi : 0;
		if (f->type == 0 || k != 1) d += e * e;
	}
	return d <= f->radius * f->radius;
}
void *DalledorViewCreate(Runtime *rt) { View *v = xalloc(sizeof *v); v->rt = rt; return v; }
void DalledorViewDestroy(View *v) { xfree(v); }
void DalledorViewUpdateRendering(View *v, const F44 *m, const F3 *position, int depthRange, int format, float quality, const F3 *lights, int numLights)
{
	v->camera = 1;
	v->depth = depthRange; /* ZeroToOne, MinusOneToOne */
	v->clip = format == ROW_MAJOR ? transpose(*m) : *m;
}
void DalledorViewUpdateFilter(View *v, const FilterShape *f) { v->filter = f != NULL; if (f) v->shape = *f; }
void DalledorViewResetRenderables(View *v) { v->at = v->rt->scenes; v->i = 0; }
static int visible(View *v, RScene *s, SObj *o)
{
	AABB box;
	int k, out[6] = { 0 };
	for (k = 0; k < 8; k++) {
		F4 c = { k & 1 ? o->bounds.max.x : o->bounds.min.x, k & 2 ? o->bounds.max.y : o->bounds.min.y, k & 4 ? o->bounds.max.z : o->bounds.min.z, 1 };
		F4 p = xform(&s->xf, c), q = xform(&v->clip, p);
		F3 w = { p.x, p.y, p.z };
		if (k == 0) box.min = box.max = w;
		extend(&box, w);
		out[0] += q.x < -q.w; out[1] += q.x > q.w; out[2] += q.y < -q.w; out[3] += q.y > q.w;
		out[4] += q.z < (v->depth ? -q.w : 0); out[5] += q.z > q.w;
	}
	for (k = 0; v->camera && k < 6; k++) if (out[k] == 8) return 0;
	return !v->filter || meets(&v->shape, box);
}
int DalledorViewNextRenderables(View *v, Renderable *out, int max)
{
	int n = 0, k;
	while (v->at && n < max) {
		RScene *s = v->at;
		SObj *o = &s->d.obj[v->i];
		if (v->i >= s->d.nobj) { v->at = s->next; v->i = 0; continue; }
		v->i++;
		if (!loaded(s, v->i - 1) || !visible(v, s, o)) continue;
		out[n].mesh = s->a[MESH][o->mesh].id;
		out[n].material = s->a[MATERIAL][v->i - 1].id;
		for (k = 0; k < 4; k++) out[n].transform.c[k] = xform(&s->xf, o->xf.c[k]);
		n++;
	}
	return n;
}

/* ---- scene copies, done at once ---- */
enum { COPY_DONE = 1, COPY_ERROR = 2 };
typedef struct { int32_t type; const char *path; } CopyDestination; /* File, Directory, Cloud, FormatObj */
typedef struct { int32_t type; const char *apiKey, *locator, *path; } CopySource; /* Directory, Cloud, ObjExport */
typedef struct { int status; char *error; } Copy;
/* Wavefront OBJ text: v, vt, vn and f per object, its transform applied. */
static int write_obj(Scene *d, const char *path)
{
	FILE *f = fopen(path, "w");
	uint32_t i, k, c, base[3] = { 1, 1, 1 };
	for (i = 0; f && i < d->nobj; i++) {
		SObj *o = &d->obj[i];
		SMesh *m = &d->mesh[o->mesh];
		fprintf(f, "o object%u\n", i);
		for (k = 0; k < m->nv; k++) { F4 p = { m->pos[k].x, m->pos[k].y, m->pos[k].z, 1 }; p = xform(&o->xf, p); fprintf(f, "v %g %g %g\n", p.x, p.y, p.z); }
		for (k = 0; m->uv && k < m->nv; k++) fprintf(f, "vt %g %g\n", m->uv[k].x, m->uv[k].y);
		for (k = 0; m->nrm && k < m->nv; k++) { F4 n = { m->nrm[k].x, m->nrm[k].y, m->nrm[k].z, 0 }; n = xform(&o->xf, n); fprintf(f, "vn %g %g %g\n", n.x, n.y, n.z); }
		for (k = 0; k < m->nt * 3; k++) {
			c = (uint32_t)(&m->tri->x)[k];
			fprintf(f, k % 3 ? "" : "f");
			fprintf(f, m->uv && m->nrm ? " %u/%u/%u" : m->uv ? " %u/%u" : m->nrm ? " %u//%u" : " %u", base[0] + c, base[m->uv ? 1 : 2] + c, base[2] + c);
			fprintf(f, k % 3 == 2 ? "\n" : "");
		}
		base[0] += m->nv;
		if (m->uv) base[1] += m->nv;
		if (m->nrm) base[2] += m->nv;
	}
	return f && fclose(f) == 0;
}
void *DalledorSceneCopyCreate(Runtime *rt, const CopyDestination *dst, const CopySource *src, uint32_t env, const FilterShape *filter)
{
	Copy *c = xalloc(sizeof *c);
	Scene d;
	uint32_t i, n = 0;
	memset(&d, 0, sizeof d);
	c->status = COPY_ERROR;
	if (src->type == 1 || dst->type == 2) fail(&c->error, "%s", REFUSED);
	else if (src->type != 0 || !read_scene(src->path, &d)) fail(&c->error, "cannot read scene: %s", src->path ? src->path : "");
	else {
		for (i = 0; i < d.nobj; i++) if (!filter || meets(filter, d.obj[i].bounds)) d.obj[n++] = d.obj[i]; else xfree(d.obj[i].tex);
		d.nobj = n;
		if (dst->type == 3 ? write_obj(&d, dst->path) : write_scene(&d, dst->path, dst->type == 1, NULL)) c->status = COPY_DONE;
		else fail(&c->error, "cannot write: %s", dst->path ? dst->path : "");
	}
	free_scene(&d);
	return c;
}
void DalledorSceneCopyDestroy(Copy *c) { xfree(c->error); xfree(c); }
int DalledorSceneCopyGetStatus(Copy *c, float *progress) { *progress = c->status == COPY_DONE; return c->status; }
const char *DalledorSceneCopyGetError(Copy *c) { return c->error; }
