/*
 * Helpers shared by the Windows desktop stand-in libraries (user32, dwmapi, winmm, cfgmgr32):
 * UTF-16 strings, name hashes for stable device ids, and the device lists that stand in for
 * real microphones and cameras (environment variables FENRINIX_MICS, FENRINIX_CAMERAS).
 */
#include "win32.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

WCHAR *utf8_to_utf16(const char *s, size_t *units)
{
    size_t len = strlen(s), n = 0;
    WCHAR *out = malloc((len + 1) * 2 * sizeof(WCHAR));
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c;
        int extra;
        if (*p < 0x80) { c = *p; extra = 0; }
        else if ((*p & 0xE0) == 0xC0) { c = *p & 0x1F; extra = 1; }
        else if ((*p & 0xF0) == 0xE0) { c = *p & 0x0F; extra = 2; }
        else if ((*p & 0xF8) == 0xF0) { c = *p & 0x07; extra = 3; }
        else { c = 0xFFFD; extra = 0; }
        p++;
        for (int i = 0; i < extra; i++) {
            if ((*p & 0xC0) != 0x80) { c = 0xFFFD; break; }
            c = (c << 6) | (*p++ & 0x3F);
        }
        if (c >= 0x10000) {
            c -= 0x10000;
            out[n++] = (WCHAR)(0xD800 | (c >> 10));
            out[n++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        } else {
            out[n++] = (WCHAR)c;
        }
    }
    out[n] = 0;
    if (units) *units = n;
    return out;
}

char *utf16_to_utf8(const WCHAR *s)
{
    size_t len = wlen(s), n = 0;
    char *out = malloc(len * 4 + 1);
    for (size_t i = 0; i < len; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < len && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | (c >> 6)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | (c >> 12)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | (c >> 18)); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return out;
}

int wcasecmp16(const WCHAR *a, const WCHAR *b)
{
    for (;; a++, b++) {
        WCHAR x = (*a >= 'A' && *a <= 'Z') ? *a + 32 : *a;
        WCHAR y = (*b >= 'A' && *b <= 'Z') ? *b + 32 : *b;
        if (x != y || !x) return (int)x - (int)y;
    }
}

uint64_t name_hash(const char *s, uint64_t seed)
{
    uint64_t h = 0xcbf29ce484222325ULL ^ seed;
    for (; *s; s++) { h ^= (unsigned char)*s; h *= 0x100000001b3ULL; }
    return h;
}

void name_guid(const char *name, char *out)
{
    uint64_t a = name_hash(name, 0), b = name_hash(name, 0x9e3779b97f4a7c15ULL);
    snprintf(out, 37, "%08x-%04x-%04x-%04x-%012llx", (unsigned)(a >> 32), (unsigned)((a >> 16) & 0xFFFF),
             (unsigned)(a & 0xFFFF), (unsigned)(b >> 48), (unsigned long long)(b & 0xFFFFFFFFFFFFULL));
}

int env_device_names(const char *var, char ***names)
{
    const char *value = getenv(var);
    int count = 0;
    *names = NULL;
    if (!value) return 0;
    char *copy = strdup(value), *save = NULL;
    for (char *part = strtok_r(copy, ";", &save); part; part = strtok_r(NULL, ";", &save)) {
        while (*part == ' ') part++;
        size_t len = strlen(part);
        while (len && part[len - 1] == ' ') part[--len] = 0;
        if (!len) continue;
        *names = realloc(*names, sizeof(char *) * (count + 1));
        (*names)[count++] = strdup(part);
    }
    free(copy);
    return count;
}
