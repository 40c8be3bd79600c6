/*
 * Stand-in for the two Windows kernel32 private-profile calls that the TIniFile classes of
 * 002, 003 and 004 declare ([DllImport("kernel32")]). Mono loads it as libkernel32.so.
 * It reads and writes the INI text file itself: sections and keys match without regard to case,
 * an absent key gives the default, a value is cut to the caller's buffer, and a write creates
 * the file, the section and the key where they are missing. Backslashes in the path are taken
 * as separators, as Windows does.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *unix_path(const char *path)
{
    char *p = strdup(path), *c;
    for (c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

static char *read_file(const char *path, long *len)
{
    char *p = unix_path(path), *buf = NULL;
    FILE *f = fopen(p, "rb");
    free(p);
    *len = 0;
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(*len + 1);
    *len = (long)fread(buf, 1, *len, f);
    buf[*len] = 0;
    fclose(f);
    return buf;
}

/* Trims the text from s to e in place; returns its start and sets its length. */
static const char *trim(const char *s, const char *e, size_t *n)
{
    while (s < e && isspace((unsigned char)*s))
        s++;
    while (e > s && isspace((unsigned char)e[-1]))
        e--;
    *n = (size_t)(e - s);
    return s;
}

static int same(const char *a, size_t n, const char *b)
{
    return strlen(b) == n && strncasecmp(a, b, n) == 0;
}

/* Finds the line of the key in the section. Returns the start of that line, or NULL; *sect_end is
 * set to the end of the section's last non-empty line (or NULL when the section is absent) and *val to the value. */
static char *find(char *buf, const char *section, const char *key, char **sect_end, const char **val, size_t *vlen)
{
    char *line = buf, *next;
    int in = 0;
    *sect_end = NULL;
    for (; line && *line; line = next) {
        char *eol = strchr(line, '\n');
        size_t n;
        const char *t;
        next = eol ? eol + 1 : NULL;
        if (!eol)
            eol = line + strlen(line);
        t = trim(line, eol, &n);
        if (n && *t == '[') {
            const char *close = memchr(t, ']', n);
            size_t sn;
            const char *s = close ? trim(t + 1, close, &sn) : NULL;
            in = s && same(s, sn, section);
            if (in)
                *sect_end = next ? next : eol;
            continue;
        }
        if (!in || !n || *t == ';')
            continue;
        *sect_end = next ? next : eol;
        const char *eq = memchr(t, '=', n);
        size_t kn;
        const char *k = eq ? trim(t, eq, &kn) : NULL;
        if (!k || !same(k, kn, key))
            continue;
        *val = trim(eq + 1, t + n, vlen);
        return line;
    }
    return NULL;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *path)
{
    long len;
    char *buf = read_file(path, &len), *end;
    const char *val = def ? def : "";
    size_t n = strlen(val);
    if (size <= 0)
        return 0;
    if (buf && section && key && find(buf, section, key, &end, &val, &n)) {
        if (n >= 2 && (*val == '"' || *val == '\'') && val[n - 1] == *val) {
            val++;
            n -= 2;
        }
    }
    if (n > (size_t)size - 1)
        n = (size_t)size - 1;
    memcpy(ret, val, n);
    ret[n] = 0;
    free(buf);
    return (int)n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    long len;
    char *buf = read_file(path, &len), *end = NULL, *line = NULL, *p;
    const char *old;
    size_t n;
    FILE *f;
    if (!section || !key)
        return 0;
    if (!buf)
        buf = calloc(1, 1);
    line = find(buf, section, key, &end, &old, &n);
    p = unix_path(path);
    f = fopen(p, "wb");
    free(p);
    if (!f) {
        free(buf);
        return 0;
    }
    if (line) {                      /* replace the key's line */
        char *eol = strchr(line, '\n');
        fwrite(buf, 1, line - buf, f);
        if (val)
            fprintf(f, "%s=%s\n", key, val);
        if (eol)
            fputs(eol + 1, f);
    } else if (end) {                /* add the key at the end of its section */
        fwrite(buf, 1, end - buf, f);
        if (end > buf && end[-1] != '\n')
            fputc('\n', f);
        if (val)
            fprintf(f, "%s=%s\n", key, val);
        fputs(end, f);
    } else {                         /* add the section at the end of the file */
        fputs(buf, f);
        if (len && buf[len - 1] != '\n')
            fputc('\n', f);
        if (val)
            fprintf(f, "[%s]\n%s=%s\n", section, key, val);
    }
    fclose(f);
    free(buf);
    return 1;
}
