/* Stand-in for the few kernel32.dll functions that ReservasAmigos.exe calls through P/Invoke,
 * for running it under Mono on Linux. It is not part of the product: ReservasAmigos.exe.config maps
 * each function here with <dllentry>. Each does the real lookup on this machine:
 *   GetModuleHandleW / GetModuleFileNameW (NativeSqlite): the loaded shared library and its real path.
 *   CreateFileW / GetFileInformationByHandle / GetFinalPathNameByHandleW (UpdateStaging): a query-only
 *   handle (O_PATH, O_NOFOLLOW for FILE_FLAG_OPEN_REPARSE_POINT), its fstat as Windows attributes
 *   (0x10 directory, 0x400 link) and its real path from /proc/self/fd.
 * Mono's SafeFileHandle.Dispose (MonoIO.Close) closes only descriptors in Mono's own table and ignores
 * any other value, so CreateFileW puts its descriptor into a slot Mono opened (see mono_owned).
 * Strings are UTF-16 as the CharSet.Unicode imports pass them; failures set errno, which Mono reports
 * through Marshal.GetLastWin32Error. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <link.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdio.h>
#include <sys/stat.h>
#include <unistd.h>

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

/* Mono's SafeFileHandle.Dispose closes a descriptor only when Mono opened it. So Mono opens
 * /dev/null (System.IO.MonoIO.Open, through the embedding API of the running mono), and fd is moved
 * into that slot with dup3; Dispose then closes fd. Outside Mono, fd is returned as it is. */
static intptr_t mono_owned(int fd)
{
    static void *method;
    void *(*domain_get)(void) = dlsym(RTLD_DEFAULT, "mono_domain_get");
    void *(*string_new)(void *, const char *) = dlsym(RTLD_DEFAULT, "mono_string_new");
    void *(*invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    void *(*unbox)(void *) = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    if (method == NULL) {
        void *(*corlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
        void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
        void *(*desc_new)(const char *, int) = dlsym(RTLD_DEFAULT, "mono_method_desc_new");
        void *(*desc_search)(void *, void *) = dlsym(RTLD_DEFAULT, "mono_method_desc_search_in_class");
        void (*desc_free)(void *) = dlsym(RTLD_DEFAULT, "mono_method_desc_free");
        if (!corlib || !class_from_name || !desc_new || !desc_search || !desc_free || !domain_get || !string_new || !invoke || !unbox) return fd;
        void *klass = class_from_name(corlib(), "System.IO", "MonoIO");
        void *desc = desc_new(":Open(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1);
        method = klass ? desc_search(desc, klass) : NULL;
        desc_free(desc);
        if (method == NULL) return fd;
    }
    /* FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileOptions.None */
    int32_t mode = 3, access = 1, share = 3, options = 0, error = 0;
    void *exception = NULL;
    void *args[6] = { string_new(domain_get(), "/dev/null"), &mode, &access, &share, &options, &error };
    void *result = invoke(method, NULL, args, &exception);
    intptr_t slot = exception || result == NULL ? -1 : *(intptr_t *)unbox(result);
    /* error is Mono's Win32 code; 4 is ERROR_TOO_MANY_OPEN_FILES */
    if (slot < 0) { close(fd); errno = error == 4 ? EMFILE : EIO; return -1; }
    if (dup3(fd, (int)slot, O_CLOEXEC) < 0) { int e = errno; close(fd); errno = e; return -1; }
    close(fd);
    return slot;
}

#define OPEN_EXISTING 3
#define FILE_FLAG_BACKUP_SEMANTICS 0x02000000u
#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000u

/* Only what UpdateStaging asks for: access 0 (a handle to query, not to read or write), an existing
 * object, a directory only with backup semantics; sharing has no meaning for an O_PATH descriptor. */
intptr_t CreateFileW(const wchar16 *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template_file)
{
    char utf8[PATH_MAX];
    struct stat st;
    (void)share; (void)security;
    if (access != 0 || creation != OPEN_EXISTING || template_file != NULL || (flags & ~(FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT)) != 0) { errno = EINVAL; return -1; }
    if (!to_utf8(name, utf8, sizeof utf8)) { errno = ENAMETOOLONG; return -1; }
    int fd = open(utf8, O_PATH | O_CLOEXEC | ((flags & FILE_FLAG_OPEN_REPARSE_POINT) ? O_NOFOLLOW : 0));
    if (fd < 0) return -1;
    if (fstat(fd, &st) != 0) { int e = errno; close(fd); errno = e; return -1; }
    if (S_ISDIR(st.st_mode) && !(flags & FILE_FLAG_BACKUP_SEMANTICS)) { close(fd); errno = EACCES; return -1; }
    return mono_owned(fd);
}

/* BY_HANDLE_FILE_INFORMATION; each FILETIME is low then high 32 bits. */
typedef struct {
    uint32_t attributes;
    uint32_t creation[2], access[2], write[2];
    uint32_t volume, size_high, size_low, links, index_high, index_low;
} file_information;

/* 100 ns intervals since 1601-01-01. */
static void to_filetime(struct timespec t, uint32_t *out)
{
    uint64_t v = (uint64_t)t.tv_sec * 10000000u + (uint64_t)t.tv_nsec / 100u + 116444736000000000ull;
    out[0] = (uint32_t)v; out[1] = (uint32_t)(v >> 32);
}

/* Linux keeps no creation time in stat; the status-change time stands in for it. */
int32_t GetFileInformationByHandle(intptr_t handle, file_information *info)
{
    struct stat st;
    if (fstat((int)handle, &st) != 0) return 0;
    memset(info, 0, sizeof *info);
    info->attributes = S_ISLNK(st.st_mode) ? 0x400u : S_ISDIR(st.st_mode) ? 0x10u : 0x80u;
    to_filetime(st.st_ctim, info->creation);
    to_filetime(st.st_atim, info->access);
    to_filetime(st.st_mtim, info->write);
    info->volume = (uint32_t)st.st_dev;
    info->size_high = (uint32_t)((uint64_t)st.st_size >> 32); info->size_low = (uint32_t)st.st_size;
    info->links = (uint32_t)st.st_nlink;
    info->index_high = (uint32_t)((uint64_t)st.st_ino >> 32); info->index_low = (uint32_t)st.st_ino;
    return 1;
}

/* Flags 0 (normalized, drive letter) is the only form asked for; here the path has no prefix.
 * Returns the length without the terminator, or the size needed with it when size is too small. */
uint32_t GetFinalPathNameByHandleW(intptr_t handle, wchar16 *path, uint32_t size, uint32_t flags)
{
    char link[64], target[PATH_MAX];
    wchar16 wide[PATH_MAX + 1];
    if (flags != 0) { errno = EINVAL; return 0; }
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
    ssize_t n = readlink(link, target, sizeof target - 1);
    if (n < 0) return 0;
    target[n] = 0;
    uint32_t length = to_utf16((const unsigned char *)target, wide, PATH_MAX + 1);
    if (length + 1 > size) return length + 1;
    memcpy(path, wide, (length + 1) * sizeof *wide);
    return length;
}
