/* Stand-in for the two Win32 profile functions of kernel32.dll that the IniManager classes import
 * ([DllImport("kernel32")] GetPrivateProfileStringW, WritePrivateProfileStringW), built as
 * libkernel32.so beside the net48 outputs so that Mono resolves the import on Linux. Mono tries the
 * plain name first, then the W name, so only the W names are exported.
 * Strings are UTF-16 (uint16_t). The file is read and written as UTF-8 with CRLF lines; '\' in
 * the path is taken as '/'. Section and key names match case-insensitively (ASCII), values lose
 * surrounding blanks and one pair of matching quotes. A missing file, section or key returns the
 * default; a write into a missing folder fails, as on Windows. Listing (a NULL section or key on
 * read) and deleting (a NULL key or value on write) are not needed by the callers and are not done. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *to_utf8(const uint16_t *s)
{
    size_t n = 0, o = 0;
    while (s[n]) n++;
    char *r = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) r[o++] = c;
        else if (c < 0x800) { r[o++] = 0xC0 | c >> 6; r[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { r[o++] = 0xE0 | c >> 12; r[o++] = 0x80 | (c >> 6 & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
        else { r[o++] = 0xF0 | c >> 18; r[o++] = 0x80 | (c >> 12 & 0x3F); r[o++] = 0x80 | (c >> 6 & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
    }
    r[o] = 0;
    return r;
}

/* Copies UTF-8 text into a UTF-16 buffer of size characters, truncating like Windows; returns the
 * characters copied without the terminating null. */
static uint32_t copy_utf16(const char *s, size_t len, uint16_t *out, uint32_t size)
{
    const unsigned char *p = (const unsigned char *)s, *end = p + len;
    uint32_t o = 0;
    if (size == 0) return 0;
    while (p < end) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && p < end) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (o + 2 >= size) break;
            out[o++] = 0xD800 + ((c - 0x10000) >> 10);
            out[o++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            if (o + 1 >= size) break;
            out[o++] = c;
        }
    }
    out[o] = 0;
    return o;
}

static char *path_of(const uint16_t *file)
{
    char *p = to_utf8(file);
    for (char *c = p; *c; c++)
        if (*c == '\\') *c = '/';
    return p;
}

static char *read_all(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    char *buf = NULL;
    *len = 0;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(n + 1);
    *len = fread(buf, 1, n, f);
    buf[*len] = 0;
    fclose(f);
    return buf;
}

/* Trims blanks and the line end around [*b, *e). */
static void trim(const char **b, const char **e)
{
    while (*b < *e && (**b == ' ' || **b == '\t')) (*b)++;
    while (*e > *b && (*e)[-1] && strchr(" \t\r\n", (*e)[-1])) (*e)--;
}

static int same(const char *b, const char *e, const char *name)
{
    return strlen(name) == (size_t)(e - b) && strncasecmp(b, name, e - b) == 0;
}

/* Finds the key in the section. Sets *sec_end to the end of the section's last non-blank line
 * (NULL when the section is absent); returns the start of the key's line, or NULL, and its end. */
static const char *find(const char *text, const char *section, const char *key,
                        const char **line_end, const char **sec_end)
{
    int in = 0;
    *sec_end = NULL;
    for (const char *l = text; *l; ) {
        const char *e = strchr(l, '\n'), *next = e ? e + 1 : l + strlen(l), *b = l;
        if (!e) e = next;
        trim(&b, &e);
        if (b < e && *b == '[') {
            const char *c = memchr(b, ']', e - b), *nb = b + 1, *ne = c ? c : e;
            trim(&nb, &ne);
            in = same(nb, ne, section);
            if (in) *sec_end = next;
        } else if (in && b < e) {
            const char *eq = memchr(b, '=', e - b), *ke = eq ? eq : e;
            trim(&b, &ke);
            *sec_end = next;
            if (eq && same(b, ke, key)) { *line_end = next; return l; }
        }
        l = next;
    }
    return NULL;
}

uint32_t GetPrivateProfileStringW(const uint16_t *app, const uint16_t *key, const uint16_t *def,
                                  uint16_t *ret, uint32_t size, const uint16_t *file)
{
    static const uint16_t empty[1] = { 0 };
    char *path = path_of(file), *section = app ? to_utf8(app) : NULL, *name = key ? to_utf8(key) : NULL;
    size_t len;
    char *text = read_all(path, &len);
    const char *line = NULL, *line_end, *sec_end;
    uint32_t n;
    if (text && section && name)
        line = find(text, section, name, &line_end, &sec_end);
    if (line) {
        const char *b = strchr(line, '=') + 1, *e = line_end;
        trim(&b, &e);
        if (e - b >= 2 && (*b == '"' || *b == '\'') && e[-1] == *b) { b++; e--; }
        n = copy_utf16(b, e - b, ret, size);
    } else {
        char *d = to_utf8(def ? def : empty);
        const char *e = d + strlen(d);
        while (e > d && (e[-1] == ' ' || e[-1] == '\t')) e--; /* Windows drops the default's trailing blanks */
        n = copy_utf16(d, e - d, ret, size);
        free(d);
    }
    free(path); free(section); free(name); free(text);
    return n;
}

/* The C# imports declare the result as long, so the BOOL is returned 64 bits wide. */
long WritePrivateProfileStringW(const uint16_t *app, const uint16_t *key, const uint16_t *value,
                                const uint16_t *file)
{
    if (!app || !key || !value) return 0;
    char *path = path_of(file), *section = to_utf8(app), *name = to_utf8(key), *val = to_utf8(value);
    size_t len;
    char *text = read_all(path, &len);
    const char *line = NULL, *line_end = NULL, *sec_end = NULL, *tail;
    long ok = 0;
    FILE *f = fopen(path, "wb");
    if (f) {
        if (text) line = find(text, section, name, &line_end, &sec_end);
        if (line) {
            fwrite(text, 1, line - text, f);
            tail = line_end;
        } else if (sec_end) {
            fwrite(text, 1, sec_end - text, f);
            if (sec_end > text && sec_end[-1] != '\n') fputs("\r\n", f);
            tail = sec_end;
        } else {
            if (len) fwrite(text, 1, len, f);
            if (len && text[len - 1] != '\n') fputs("\r\n", f);
            fprintf(f, "[%s]\r\n", section);
            tail = "";
        }
        fprintf(f, "%s=%s\r\n", name, val);
        fputs(tail ? tail : "", f);
        ok = fclose(f) == 0;
    }
    free(path); free(section); free(name); free(val); free(text);
    return ok;
}
