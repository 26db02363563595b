/* Stand-in for the kernel32 and shell32 functions that Uninstall.exe calls, which Mono lacks.
 * Handles are Mono's own (its file descriptors), opened through System.IO.MonoIO.Open, so FileStream takes
 * them and the share modes of streams that are already open hold. Run/install: stubs/windows/run. */
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>
#include <stdio.h>
#include <sys/stat.h>
#include <mono/jit/jit.h>
#include <mono/metadata/debug-helpers.h>

typedef uint16_t wchar;
typedef struct { uint32_t low, high; } filetime;
typedef struct {
    uint32_t attributes; filetime creation, access, write;
    uint32_t volume, size_high, size_low, links, index_high, index_low;
} file_information;

intptr_t CreateFileW(const wchar *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template) {
    static MonoMethod *open;
    if (!open) open = mono_method_desc_search_in_class(
        mono_method_desc_new("System.IO.MonoIO:Open(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1),
        mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO"));
    int length = 0;
    while (name[length]) length++;
    /* Windows' creation dispositions and share bits have the values of FileMode and FileShare;
     * GENERIC_WRITE asks for writing, anything else (read, delete, nothing) opens for reading. */
    int mode = creation, file_access = access & 0x40000000 ? 3 : 1, file_share = share, options = 0, error = 0;
    void *args[] = { mono_string_new_utf16(mono_domain_get(), name, length), &mode, &file_access, &file_share, &options, &error };
    MonoObject *exception = NULL;
    MonoObject *result = mono_runtime_invoke(open, NULL, args, &exception);
    return exception ? -1 : *(intptr_t *)mono_object_unbox(result);
}

static filetime to_filetime(struct timespec time) {
    /* 100-nanosecond steps since 1601-01-01. */
    uint64_t value = ((uint64_t)time.tv_sec + 11644473600ULL) * 10000000ULL + time.tv_nsec / 100;
    return (filetime){ (uint32_t)value, (uint32_t)(value >> 32) };
}

int GetFileInformationByHandle(intptr_t handle, file_information *info) {
    struct stat status;
    if (fstat((int)handle, &status) != 0) return 0;
    info->attributes = S_ISDIR(status.st_mode) ? 0x10 : 0x80;
    info->creation = to_filetime(status.st_ctim); info->access = to_filetime(status.st_atim); info->write = to_filetime(status.st_mtim);
    info->volume = (uint32_t)status.st_dev; info->links = (uint32_t)status.st_nlink;
    info->size_high = (uint32_t)((uint64_t)status.st_size >> 32); info->size_low = (uint32_t)status.st_size;
    info->index_high = (uint32_t)((uint64_t)status.st_ino >> 32); info->index_low = (uint32_t)status.st_ino;
    return 1;
}

/* Only FileDispositionInfo (4) is known: a nonzero flag deletes the file now, which Windows does when the
 * handle closes; the open handle keeps the bytes it hashed until then. */
int SetFileInformationByHandle(intptr_t handle, int kind, const int *data, uint32_t size) {
    if (kind != 4) return 0;
    if (!*data) return 1;
    char link[64], path[4096];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
    ssize_t length = readlink(link, path, sizeof path - 1);
    if (length < 0) return 0;
    path[length] = 0;
    return unlink(path) == 0;
}

/* Windows' rules: the program name runs to the next quote or blank; after it, 2n backslashes before a
 * quote give n and the quote opens or closes, 2n+1 give n and a literal quote, "" inside quotes gives a
 * quote. The result is one block: the pointers, then the strings. */
wchar **CommandLineToArgvW(const wchar *command, int *count) {
    size_t length = 0;
    while (command[length]) length++;
    size_t slots = length / 2 + 2;
    wchar **argv = malloc(slots * sizeof(wchar *) + (length + slots) * sizeof(wchar));
    if (!argv) return NULL;
    wchar *out = (wchar *)(argv + slots);
    const wchar *p = command;
    int n = 0;
    argv[n++] = out;
    if (*p == '"') { for (p++; *p && *p != '"'; ) *out++ = *p++; if (*p) p++; }
    else while (*p && *p != ' ' && *p != '\t') *out++ = *p++;
    *out++ = 0;
    for (;;) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        argv[n++] = out;
        int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
            size_t slashes = 0;
            while (*p == '\\') { slashes++; p++; }
            if (*p == '"') {
                for (size_t i = 0; i < slashes / 2; i++) *out++ = '\\';
                if (slashes % 2) *out++ = *p++;
                else if (quoted && p[1] == '"') { *out++ = '"'; p += 2; }
                else { quoted = !quoted; p++; }
            } else {
                for (size_t i = 0; i < slashes; i++) *out++ = '\\';
                if (*p && (quoted || (*p != ' ' && *p != '\t'))) *out++ = *p++;
            }
        }
        *out++ = 0;
    }
    argv[n] = NULL;
    *count = n;
    return argv;
}

void *LocalFree(void *pointer) {
    free(pointer);
    return NULL;
}
