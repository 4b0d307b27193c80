/* Stand-in for the two kernel32 calls that Storage.Commit makes (CreateFileW and
 * SetFileInformationByHandle), which can't be had under Mono. The file is opened by Mono's own
 * System.IO.MonoIO.Open through Mono's embedding API, so the handle fits FileStream(SafeFileHandle).
 * The delete disposition unlinks the path while the handle keeps the data; clearing it puts the
 * data back at the path. Failures leave the Windows error code in errno, Mono's last error. */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* Exported by the mono executable that loads this library. */
void *mono_get_corlib(void);
void *mono_domain_get(void);
void *mono_class_from_name(void *image, const char *space, const char *name);
void *mono_method_desc_new(const char *name, int include_namespace);
void *mono_method_desc_search_in_class(void *desc, void *klass);
void *mono_string_new_utf16(void *domain, const uint16_t *text, int32_t length);
char *mono_string_to_utf8(void *text);
void mono_free(void *data);
void *mono_runtime_invoke(void *method, void *target, void **args, void **exception);
void *mono_object_unbox(void *object);

#define INVALID_HANDLE ((intptr_t)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_FILE_EXISTS 80
#define ERROR_INVALID_PARAMETER 87

/* Each open handle with the path and the file's identity, so that the data can be found again
 * after the path is unlinked. */
typedef struct entry { intptr_t handle; char *path; dev_t dev; ino_t ino; struct entry *next; } entry;
static entry *entries;

static int fail(int code) { errno = code; return 0; }

/* Drops the entry of a handle, once it is done with or its value is handed out again. */
static void forget(intptr_t handle)
{
    for (entry **p = &entries, *e; (e = *p);)
        if (e->handle == handle) { *p = e->next; mono_free(e->path); free(e); } else p = &e->next;
}

/* Windows' creation dispositions, share bits and access rights map onto FileMode, FileShare and
 * FileAccess with the same numbers (CREATE_NEW = CreateNew = 1). */
intptr_t CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *sa, uint32_t mode, uint32_t flags, void *template)
{
    static void *open;
    int length = 0, file_access = ((access & 0x80000000) ? 1 : 0) | ((access & 0x40000000) ? 2 : 0);
    int file_share = share & 7, file_mode = mode, options = 0, error = 0;
    void *exception = NULL;
    if (!open)
        open = mono_method_desc_search_in_class(mono_method_desc_new("System.IO.MonoIO:Open(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1),
            mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO"));
    if (!open || !path) { errno = ERROR_INVALID_PARAMETER; return INVALID_HANDLE; }
    while (path[length]) length++;
    void *name = mono_string_new_utf16(mono_domain_get(), path, length);
    void *args[] = { name, &file_mode, &file_access, &file_share, &options, &error };
    void *result = mono_runtime_invoke(open, NULL, args, &exception);
    intptr_t handle = exception || !result ? INVALID_HANDLE : *(intptr_t *)mono_object_unbox(result);
    if (handle == INVALID_HANDLE) { errno = error ? error : ERROR_INVALID_PARAMETER; return INVALID_HANDLE; }
    forget(handle);
    entry *e = calloc(1, sizeof *e);
    struct stat st;
    e->handle = handle; e->path = mono_string_to_utf8(name);
    if (stat(e->path, &st) == 0) { e->dev = st.st_dev; e->ino = st.st_ino; }
    e->next = entries; entries = e;
    return handle;
}

/* Opens the file again through whichever descriptor of this process still holds it. */
static int reopen(entry *e)
{
    DIR *dir = opendir("/proc/self/fd");
    struct dirent *d;
    int fd = -1;
    char link[300];
    struct stat st;
    while (dir && fd < 0 && (d = readdir(dir)))
    {
        snprintf(link, sizeof link, "/proc/self/fd/%s", d->d_name);
        if (stat(link, &st) == 0 && st.st_dev == e->dev && st.st_ino == e->ino) fd = open(link, O_RDONLY);
    }
    if (dir) closedir(dir);
    return fd;
}

/* Only FileDispositionInfo (4) is served. Setting it unlinks the path, so the data lives only as
 * long as the handle; clearing it writes the data back to a new file at the path. */
int SetFileInformationByHandle(intptr_t handle, int info, const uint8_t *value, uint32_t size)
{
    entry *e = entries;
    while (e && e->handle != handle) e = e->next;
    if (!e) return fail(ERROR_INVALID_HANDLE);
    if (info != 4 || size < 1) return fail(ERROR_INVALID_PARAMETER);
    if (*value) return unlink(e->path) == 0 || errno == ENOENT ? 1 : fail(ERROR_ACCESS_DENIED);
    struct stat st;
    if (stat(e->path, &st) == 0 && st.st_ino == e->ino) { forget(handle); return 1; }
    int in = reopen(e);
    if (in < 0) return fail(ERROR_FILE_NOT_FOUND);
    int out = open(e->path, O_WRONLY | O_CREAT | O_EXCL, 0644);
    if (out < 0) { close(in); return fail(errno == EEXIST ? ERROR_FILE_EXISTS : ERROR_ACCESS_DENIED); }
    char buffer[65536];
    ssize_t n;
    off_t offset = 0;
    while ((n = pread(in, buffer, sizeof buffer, offset)) > 0 && write(out, buffer, n) == n) offset += n;
    int ok = n == 0 && fsync(out) == 0;
    close(in);
    if (close(out) != 0 || !ok) { unlink(e->path); return fail(ERROR_ACCESS_DENIED); }
    forget(handle);
    return 1;
}
