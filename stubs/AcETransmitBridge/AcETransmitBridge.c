/*
 * Stand-in for the native transmittal bridge (AcETransmitBridge.dll) that CadXrefBinder's
 * XREFACET*PROBE commands call, written from its callers; not the maker's code. Built by the
 * CadXrefBinder project as libAcETransmitBridge.so and mapped for Mono by CadXrefBinder.dll.config.
 *
 * Strings come in and reports go out as UTF-16 (the callers' CharSet.Unicode). A drawing is the
 * host stand-in's JSON file; the xrefs it names are found by a plain text scan for the saved
 * "PathName" values. Each function fills the report with what it found and did, and returns 0, or
 * 2 when the source drawing cannot be read, 3 when the output folder cannot be written, 1 when
 * no database is given.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t u16;
typedef struct { char *p; size_t n, cap; } Str;

#define MAX_FILES 256

static void add(Str *s, const char *t, size_t n)
{
    if (s->n + n + 1 > s->cap) { s->cap = (s->n + n + 1) * 2; s->p = realloc(s->p, s->cap); }
    memcpy(s->p + s->n, t, n); s->n += n; s->p[s->n] = 0;
}
static void adds(Str *s, const char *t) { add(s, t, strlen(t)); }
static void addf(Str *s, const char *a, const char *b, const char *c) { adds(s, a); adds(s, b); adds(s, c); }

static void utf8_put(Str *s, unsigned c)
{
    char b[4]; size_t n;
    if (c < 0x80) { b[0] = (char)c; n = 1; }
    else if (c < 0x800) { b[0] = (char)(0xC0 | c >> 6); b[1] = (char)(0x80 | (c & 63)); n = 2; }
    else if (c < 0x10000) { b[0] = (char)(0xE0 | c >> 12); b[1] = (char)(0x80 | (c >> 6 & 63)); b[2] = (char)(0x80 | (c & 63)); n = 3; }
    else { b[0] = (char)(0xF0 | c >> 18); b[1] = (char)(0x80 | (c >> 12 & 63)); b[2] = (char)(0x80 | (c >> 6 & 63)); b[3] = (char)(0x80 | (c & 63)); n = 4; }
    add(s, b, n);
}

static char *from_utf16(const u16 *w)
{
    Str s = {0};
    adds(&s, "");
    for (; w && *w; w++)
    {
        unsigned c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        utf8_put(&s, c);
    }
    return s.p;
}

/* Writes text into the caller's buffer of cap UTF-16 units, cut short to fit, always terminated. */
static void to_utf16(const char *t, u16 *buf, int cap)
{
    const unsigned char *p = (const unsigned char *)t;
    int i = 0;
    if (!buf || cap <= 0) return;
    while (*p && i < cap - 2)
    {
        unsigned c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 63) << 12 | (p[1] & 63) << 6 | (p[2] & 63); p += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (p[0] & 63) << 6 | (p[1] & 63); p += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (p[0] & 63); p += 1; }
        if (c >= 0x10000) { c -= 0x10000; buf[i++] = (u16)(0xD800 + (c >> 10)); buf[i++] = (u16)(0xDC00 + (c & 1023)); }
        else buf[i++] = (u16)c;
    }
    buf[i] = 0;
}

static int exists(const char *path) { struct stat st; return stat(path, &st) == 0 && S_ISREG(st.st_mode); }

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    Str s = {0};
    char b[65536]; size_t n;
    if (!f) return NULL;
    adds(&s, "");
    while ((n = fread(b, 1, sizeof b, f)) > 0) add(&s, b, n);
    fclose(f);
    return s.p;
}

static int write_file(const char *path, const char *text)
{
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    fwrite(text, 1, strlen(text), f);
    return fclose(f) == 0;
}

static const char *base_name(const char *path)
{
    const char *b = path;
    for (const char *p = path; *p; p++) if (*p == '/' || *p == '\\') b = p + 1;
    return b;
}

/* The folder part of a path, with its separator; "" when it has none. */
static char *dir_name(const char *path)
{
    size_t n = (size_t)(base_name(path) - path);
    char *d = malloc(n + 1);
    memcpy(d, path, n); d[n] = 0;
    return d;
}

/* A stored xref path made usable here: rooted paths stay, others are taken from the drawing's folder. */
static char *resolve(const char *stored, const char *hostDir)
{
    Str s = {0};
    int rooted = stored[0] == '/' || stored[0] == '\\' || (stored[0] && stored[1] == ':');
    adds(&s, rooted ? "" : hostDir);
    adds(&s, stored);
    for (char *p = s.p; *p; p++) if (*p == '\\') *p = '/';
    return s.p;
}

/* Finds the next "PathName": "..." value from *pos; returns its text (unescaped) and where the
   quoted value starts and ends in the file, or NULL when there is none left. */
static char *next_path(const char **pos, const char **vstart, const char **vend)
{
    const char *p;
    while ((p = strstr(*pos, "\"PathName\"")) != NULL)
    {
        Str v = {0};
        p += 10;
        while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n' || *p == ':') p++;
        *pos = p;
        if (*p != '"') continue;
        *vstart = p++;
        adds(&v, "");
        for (; *p && *p != '"'; p++)
        {
            if (*p != '\\' || !p[1]) { add(&v, p, 1); continue; }
            p++;
            if (*p == 'n') adds(&v, "\n");
            else if (*p == 't') adds(&v, "\t");
            else if (*p == 'u' && p[1] && p[2] && p[3] && p[4]) { char h[5] = { p[1], p[2], p[3], p[4], 0 }; utf8_put(&v, (unsigned)strtoul(h, NULL, 16)); p += 4; }
            else add(&v, p, 1);
        }
        *vend = *p ? p + 1 : p;
        *pos = *vend;
        if (v.n > 0) return v.p;
        free(v.p);
    }
    return NULL;
}

static void add_json_string(Str *s, const char *t)
{
    adds(s, "\"");
    for (; *t; t++) { if (*t == '"' || *t == '\\') adds(s, "\\"); add(s, t, 1); }
    adds(s, "\"");
}

/* The drawing's text with each xref path replaced by its file name alone (the package's flat layout). */
static char *repath_text(const char *text, Str *report)
{
    Str out = {0};
    const char *pos = text, *last = text, *vs, *ve;
    char *v;
    adds(&out, "");
    while ((v = next_path(&pos, &vs, &ve)) != NULL)
    {
        add(&out, last, (size_t)(vs - last));
        add_json_string(&out, base_name(v));
        addf(report, "repath: ", v, " -> ");
        addf(report, base_name(v), "\n", "");
        last = ve;
        free(v);
    }
    adds(&out, last);
    return out.p;
}

/* The drawing and every drawing its xrefs reach, host first, each once. */
static int collect_tree(const char *src, char **files, int count)
{
    files[count++] = strdup(src);
    for (int i = count - 1; i < count; i++)
    {
        char *text = read_file(files[i]), *dir = dir_name(files[i]), *v;
        const char *pos = text, *vs, *ve;
        while (text && (v = next_path(&pos, &vs, &ve)) != NULL)
        {
            char *r = resolve(v, dir);
            int seen = 0;
            for (int k = 0; k < count; k++) if (strcmp(files[k], r) == 0) seen = 1;
            if (!seen && exists(r) && count < MAX_FILES) files[count++] = r; else free(r);
            free(v);
        }
        free(text); free(dir);
    }
    return count;
}

static char *join(const char *dir, const char *name)
{
    Str s = {0};
    adds(&s, dir);
    if (s.n && s.p[s.n - 1] != '/') adds(&s, "/");
    while (*name == '/') name++;
    adds(&s, name);
    return s.p;
}

static void make_dirs(const char *path)
{
    char *p = strdup(path);
    for (char *c = p + 1; *c; c++) if (*c == '/') { *c = 0; mkdir(p, 0755); *c = '/'; }
    free(p);
}

static int dir_ok(const char *dir) { struct stat st; return stat(dir, &st) == 0 && S_ISDIR(st.st_mode); }

static int finish(Str *report, u16 *buf, int cap, int result)
{
    char r[16];
    snprintf(r, sizeof r, "%d", result);
    addf(report, "result=", r, "\n");
    to_utf16(report->p, buf, cap);
    free(report->p);
    return result;
}

static char g_dllDirectory[4096];

/* Kernel32's SetDllDirectoryW as the callers use it: remembers the folder, answers success. */
int SetDllDirectoryW(const u16 *path)
{
    char *p = from_utf16(path);
    snprintf(g_dllDirectory, sizeof g_dllDirectory, "%s", p);
    free(p);
    return 1;
}

int AcEtProbeDependencies(const u16 *sourceDwg, u16 *report, int reportChars)
{
    Str s = {0};
    char *src = from_utf16(sourceDwg), *text = read_file(src), *dir = dir_name(src), *v;
    const char *pos = text, *vs, *ve;
    int n = 0, result = text ? 0 : 2;
    adds(&s, "");
    addf(&s, "source=", src, "\n");
    addf(&s, "exists=", exists(src) ? "1" : "0", "\n");
    if (g_dllDirectory[0]) addf(&s, "dllDirectory=", g_dllDirectory, "\n");
    while (text && (v = next_path(&pos, &vs, &ve)) != NULL)
    {
        char *r = resolve(v, dir);
        addf(&s, "xref=", v, "\t");
        addf(&s, "resolved=", r, "\t");
        addf(&s, "exists=", exists(r) ? "1" : "0", "\n");
        n++;
        free(r); free(v);
    }
    char c[16];
    snprintf(c, sizeof c, "%d", n);
    addf(&s, "xrefs=", c, "\n");
    free(src); free(text); free(dir);
    return finish(&s, report, reportChars, result);
}

static void add_field(Str *s, const char *t, const char *sep)
{
    for (; *t; t++)
    {
        if (*t == '\\') adds(s, "\\\\");
        else if (*t == '\t') adds(s, "\\t");
        else if (*t == '\n') adds(s, "\\n");
        else if (*t == '\r') adds(s, "\\r");
        else add(s, t, 1);
    }
    adds(s, sep);
}

/* One line per xref: type, exists, (unused), device, folder, file name, name, extension, path. */
int AcEtListDependencies(const u16 *sourceDwg, u16 *buffer, int bufferChars)
{
    Str s = {0};
    char *src = from_utf16(sourceDwg), *text = read_file(src), *dir = dir_name(src), *v;
    const char *pos = text, *vs, *ve;
    adds(&s, "");
    while (text && (v = next_path(&pos, &vs, &ve)) != NULL)
    {
        char *r = resolve(v, dir), *rdir = dir_name(r), *name = strdup(base_name(r)), *dot = strrchr(name, '.');
        add_field(&s, "1", "\t");
        add_field(&s, exists(r) ? "1" : "0", "\t");
        add_field(&s, "", "\t");
        add_field(&s, "", "\t");
        add_field(&s, rdir, "\t");
        add_field(&s, base_name(r), "\t");
        if (dot) *dot = 0;
        add_field(&s, name, "\t");
        add_field(&s, dot ? base_name(r) + (dot - name) : "", "\t");
        add_field(&s, r, "\n");
        free(r); free(rdir); free(name); free(v);
    }
    int result = text ? 0 : 2;
    free(src); free(text); free(dir);
    to_utf16(s.p, buffer, bufferChars);
    free(s.p);
    return result;
}

/* mode 0: the host alone, its xref paths made flat; 1: every drawing of the tree, flat and
   repathed (a transmittal package); 2: every drawing of the tree, unchanged, under the output
   folder at its own full path (the converted tree). */
static int package(const char *label, const u16 *sourceDwg, const u16 *outputDirectory, u16 *report, int reportChars, int mode)
{
    Str s = {0};
    char *src = from_utf16(sourceDwg), *out = from_utf16(outputDirectory), *files[MAX_FILES];
    int count = 0, result = 0;
    adds(&s, label);
    addf(&s, "source=", src, "\n");
    addf(&s, "output=", out, "\n");
    if (!exists(src)) result = 2;
    else if (!dir_ok(out)) result = 3;
    else count = mode == 0 ? (files[0] = strdup(src), 1) : collect_tree(src, files, 0);
    for (int i = 0; i < count; i++)
    {
        char *text = read_file(files[i]), *body = text ? (mode == 2 ? strdup(text) : repath_text(text, &s)) : NULL;
        char *target = mode == 2 ? join(out, files[i]) : join(out, base_name(files[i]));
        if (mode == 2) make_dirs(target);
        if (body && write_file(target, body)) addf(&s, "written: ", target, "\n");
        else { addf(&s, "failed: ", target, "\n"); result = 3; }
        free(text); free(body); free(target); free(files[i]);
    }
    free(src); free(out);
    return finish(&s, report, reportChars, result);
}

int AcEtProbeRepath(const u16 *sourceDwg, const u16 *outputDirectory, u16 *report, int reportChars)
{
    return package("repath\n", sourceDwg, outputDirectory, report, reportChars, 0);
}

int AcEtProbeTransmittalConvert(const u16 *sourceDwg, const u16 *outputDirectory, u16 *report, int reportChars)
{
    return package("transmittal\n", sourceDwg, outputDirectory, report, reportChars, 1);
}

int AcEtConvertDwgTree(const u16 *sourceDwg, const u16 *outputDirectory, u16 *report, int reportChars)
{
    return package("convert tree\n", sourceDwg, outputDirectory, report, reportChars, 2);
}

int AcEtProbeRelocateTransmittal(void *database, const u16 *sourceDwg, const u16 *outputDirectory, u16 *report, int reportChars)
{
    if (!database)
    {
        Str s = {0};
        adds(&s, "relocate\nno database\n");
        return finish(&s, report, reportChars, 1);
    }
    return package("relocate\n", sourceDwg, outputDirectory, report, reportChars, 1);
}
