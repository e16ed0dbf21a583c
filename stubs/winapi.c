/* Stand-in for Windows: the few kernel32/advapi32/user32 calls the program makes, for Linux runs
 * under Mono only (mapped by bin/norletro.exe.config, written by stubs/build.sh).
 * GetWindowsDirectoryW answers $GAMEFIX_WINDIR. The registry is read-only: folders under
 * $GAMEFIX_REGISTRY are the keys of HKLM, files are values (an integer is a REG_DWORD, anything
 * else a REG_SZ). Windows strings are UTF-16, hence uint16_t rather than wchar_t. */
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;
enum { NOT_FOUND = 2, MORE_DATA = 234, NO_MORE_ITEMS = 259, WOW64_32KEY = 0x200 };

/* UTF-16 (BMP) to a new UTF-8 string. */
static char *to_utf8(const WCHAR *w)
{
    size_t n = 0;
    while (w && w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        WCHAR c = w[i];
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

/* UTF-8 to UTF-16 (BMP) without the terminator; returns the unit count, out may be NULL. */
static uint32_t from_utf8(const char *s, WCHAR *out)
{
    uint32_t n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p; n++) {
        WCHAR c;
        if (*p < 0x80) c = *p++;
        else if (*p < 0xE0) { c = (p[0] & 0x1F) << 6 | (p[1] & 0x3F); p += 2; }
        else { c = (p[0] & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F); p += 3; }
        if (out) out[n] = c;
    }
    return n;
}

uint32_t GetWindowsDirectoryW(WCHAR *buf, uint32_t size)
{
    const char *d = getenv("GAMEFIX_WINDIR");
    if (!d) return 0;
    uint32_t n = from_utf8(d, NULL);
    if (n + 1 > size) return n + 1;
    from_utf8(d, buf);
    buf[n] = 0;
    return n;
}

int SetDllDirectory(const WCHAR *path) { return 1; }

/* A key handle is a malloc'ed folder path; HKEY_LOCAL_MACHINE (0x80000002) is the registry root. */
static int is_hklm(void *h) { return ((uintptr_t)h & 0xFFFFFFFFu) == 0x80000002u; }
static const char *folder(void *h) { return is_hklm(h) ? getenv("GAMEFIX_REGISTRY") : (const char *)h; }

/* Finds name (ignoring case) in dir as a folder or a file; the path goes to out. */
static int find(const char *dir, const char *name, int want_dir, char *out)
{
    DIR *d = dir ? opendir(dir) : NULL;
    struct dirent *e;
    struct stat st;
    int ok = 0;
    if (!d) return 0;
    while (!ok && (e = readdir(d)))
        ok = !strcasecmp(e->d_name, name) && snprintf(out, PATH_MAX, "%s/%s", dir, e->d_name) > 0
             && !stat(out, &st) && !S_ISDIR(st.st_mode) == !want_dir;
    closedir(d);
    return ok;
}

int RegOpenKeyEx(void *h, const WCHAR *sub, uint32_t opt, uint32_t sam, void **result)
{
    char *s = to_utf8(sub), *key = s, path[PATH_MAX], next[PATH_MAX];
    /* The 32-bit view of SOFTWARE\X is SOFTWARE\WOW6432Node\X. */
    if (is_hklm(h) && (sam & WOW64_32KEY) && !strncasecmp(s, "SOFTWARE\\", 9) && strncasecmp(s + 9, "WOW6432Node", 11)) {
        key = malloc(strlen(s) + 13);
        sprintf(key, "SOFTWARE\\WOW6432Node\\%s", s + 9);
    }
    snprintf(path, PATH_MAX, "%s", folder(h) ? folder(h) : "/nonexistent");
    int ok = 1;
    for (char *t = strtok(key, "\\"); ok && t; t = strtok(NULL, "\\"))
        if ((ok = find(path, t, 1, next))) strcpy(path, next);
    if (key != s) free(key);
    free(s);
    if (!ok) return NOT_FOUND;
    *result = strdup(path);
    return 0;
}

int RegQueryValueEx(void *h, const WCHAR *name, void *reserved, uint32_t *type, uint8_t *data, uint32_t *size)
{
    char *n = to_utf8(name), file[PATH_MAX], text[4096];
    int ok = find(folder(h), n, 0, file);
    free(n);
    if (!ok) return NOT_FOUND;
    FILE *f = fopen(file, "rb");
    size_t len = f ? fread(text, 1, sizeof text - 1, f) : 0;
    if (f) fclose(f);
    while (len && (text[len - 1] == '\n' || text[len - 1] == '\r')) len--;
    text[len] = 0;
    uint8_t value[sizeof text * 2];
    uint32_t t = 4, need = 4;
    char *end;
    uint32_t dword = (uint32_t)strtoul(text, &end, 10);
    if (len && text[0] >= '0' && text[0] <= '9' && !*end) memcpy(value, &dword, 4);
    else {
        t = 1;
        uint32_t u = from_utf8(text, (WCHAR *)value);
        ((WCHAR *)value)[u] = 0;
        need = (u + 1) * 2;
    }
    if (type) *type = t;
    if (!data) { if (size) *size = need; return 0; }
    if (*size < need) { *size = need; return MORE_DATA; }
    memcpy(data, value, need);
    *size = need;
    return 0;
}

static int subkey(const struct dirent *e) { return e->d_type == DT_DIR && strcmp(e->d_name, ".") && strcmp(e->d_name, ".."); }
static int by_name(const struct dirent **a, const struct dirent **b) { return strcasecmp((*a)->d_name, (*b)->d_name); }

/* Subkeys come in name order; the class and last-write time are not filled. */
int RegEnumKeyEx(void *h, uint32_t index, WCHAR *name, uint32_t *chars, void *reserved, void *cls, void *cls_chars, void *written)
{
    struct dirent **list;
    int n = folder(h) ? scandir(folder(h), &list, subkey, by_name) : -1, r = NO_MORE_ITEMS;
    if (n < 0) return NOT_FOUND;
    if (index < (uint32_t)n) {
        uint32_t u = from_utf8(list[index]->d_name, NULL);
        r = MORE_DATA;
        if (u + 1 <= *chars) { from_utf8(list[index]->d_name, name); name[u] = 0; *chars = u; r = 0; }
    }
    for (int i = 0; i < n; i++) free(list[i]);
    free(list);
    return r;
}

int RegCloseKey(void *h)
{
    if (!is_hklm(h)) free(h);
    return 0;
}

int ReleaseCapture(void) { return 0; }
void *SendMessage(void *wnd, int msg, void *w, void *l) { return NULL; }
