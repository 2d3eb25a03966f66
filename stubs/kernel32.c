/* Stand-in for the few kernel32.dll functions that ReservasAmigos.exe calls through P/Invoke,
 * for running it under Mono on Linux. It is not part of the product: ReservasAmigos.exe.config maps
 * each function here with <dllentry>. Each does the real lookup on this machine:
 *   GetModuleHandleW / GetModuleFileNameW (NativeSqlite): the loaded shared library and its real path.
 * Strings are UTF-16 as the CharSet.Unicode imports pass them; failures set errno, which Mono reports
 * through Marshal.GetLastWin32Error. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <link.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t wchar16;

/* UTF-16 (BMP and surrogate pairs) to UTF-8; returns 0 when it does not fit. */
static int to_utf8(const wchar16 *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00); in++; }
        char buf[4]; size_t k;
        if (c < 0x80) { buf[0] = (char)c; k = 1; }
        else if (c < 0x800) { buf[0] = (char)(0xC0 | c >> 6); buf[1] = (char)(0x80 | (c & 0x3F)); k = 2; }
        else if (c < 0x10000) { buf[0] = (char)(0xE0 | c >> 12); buf[1] = (char)(0x80 | ((c >> 6) & 0x3F)); buf[2] = (char)(0x80 | (c & 0x3F)); k = 3; }
        else { buf[0] = (char)(0xF0 | c >> 18); buf[1] = (char)(0x80 | ((c >> 12) & 0x3F)); buf[2] = (char)(0x80 | ((c >> 6) & 0x3F)); buf[3] = (char)(0x80 | (c & 0x3F)); k = 4; }
        if (n + k >= size) return 0;
        memcpy(out + n, buf, k); n += k;
    }
    out[n] = 0;
    return 1;
}

/* UTF-8 to UTF-16 into a buffer of size units; returns the length written, or size when it does not fit. */
static uint32_t to_utf16(const unsigned char *in, wchar16 *out, uint32_t size)
{
    uint32_t n = 0;
    while (*in) {
        uint32_t c = *in++;
        if (c >= 0xF0) { c = (c & 0x07) << 18 | (in[0] & 0x3F) << 12 | (in[1] & 0x3F) << 6 | (in[2] & 0x3F); in += 3; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12 | (in[0] & 0x3F) << 6 | (in[1] & 0x3F); in += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (in[0] & 0x3F); in += 1; }
        if (c >= 0x10000) {
            if (n + 2 >= size) return size;
            c -= 0x10000; out[n++] = (wchar16)(0xD800 + (c >> 10)); out[n++] = (wchar16)(0xDC00 + (c & 0x3FF));
        } else {
            if (n + 1 >= size) return size;
            out[n++] = (wchar16)c;
        }
    }
    out[n] = 0;
    return n;
}

/* The Windows library names the program asks for, and the library that stands for each here
 * (the same one the .config's <dllmap> loads). Other names are looked up as they are. */
static const char *library_for(const char *name)
{
    if (strcasecmp(name, "winsqlite3.dll") == 0 || strcasecmp(name, "winsqlite3") == 0) return "libsqlite3.so.0";
    return name;
}

/* Only a library already loaded in the process is found, as on Windows; the reference that
 * RTLD_NOLOAD takes is given back at once, so the handle is not counted. */
void *GetModuleHandleW(const wchar16 *name)
{
    char utf8[PATH_MAX];
    if (name == NULL) return dlopen(NULL, RTLD_LAZY);
    if (!to_utf8(name, utf8, sizeof utf8)) { errno = ENAMETOOLONG; return NULL; }
    void *handle = dlopen(library_for(utf8), RTLD_LAZY | RTLD_NOLOAD);
    if (handle == NULL) { errno = ENOENT; return NULL; }
    dlclose(handle);
    return handle;
}

uint32_t GetModuleFileNameW(void *module, wchar16 *file_name, uint32_t size)
{
    struct link_map *map = NULL;
    char resolved[PATH_MAX];
    if (size == 0) { errno = EINVAL; return 0; }
    if (module == NULL || dlinfo(module, RTLD_DI_LINKMAP, &map) != 0 || map == NULL || map->l_name == NULL || map->l_name[0] == 0) {
        errno = ENOENT; file_name[0] = 0; return 0;
    }
    if (realpath(map->l_name, resolved) == NULL) { file_name[0] = 0; return 0; }
    uint32_t n = to_utf16((const unsigned char *)resolved, file_name, size);
    if (n >= size) { errno = ERANGE; file_name[size - 1] = 0; return size; }
    return n;
}
