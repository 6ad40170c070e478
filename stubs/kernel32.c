/* Stand-in for the Windows kernel32.dll functions that SourceRemoval calls (CreateFile,
   SetFileInformationByHandle), for the programs run under Mono on Linux. The file is opened
   through Mono's own file layer, so the handle works with FileStream as on Windows; marking it
   for deletion unlinks the opened file. */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct _MonoObject MonoObject;
extern void *mono_get_corlib(void);
extern void *mono_domain_get(void);
extern void *mono_class_from_name(void *image, const char *space, const char *name);
extern void *mono_method_desc_new(const char *name, int include_namespace);
extern void *mono_method_desc_search_in_class(void *desc, void *klass);
extern void mono_method_desc_free(void *desc);
extern void *mono_string_new_utf16(void *domain, const uint16_t *text, int32_t len);
extern MonoObject *mono_runtime_invoke(void *method, void *obj, void **params, MonoObject **exc);
extern void *mono_object_unbox(MonoObject *obj);
extern char *mono_string_to_utf8(void *text);
extern void mono_free(void *p);

#define INVALID_HANDLE ((intptr_t)-1)

/* Windows refuses an open with share mode 0 while any other handle to the file is open. Mono's
   file layer checks that only within this process, so the other processes' open files are
   looked up here, by device and inode. */
static int OpenElsewhere(const char *path)
{
  struct stat file, other;
  char dir[64], fd[320];
  struct dirent *p, *f;
  int found = 0;
  DIR *procs = stat(path, &file) == 0 ? opendir("/proc") : NULL;
  if (!procs) return 0;
  while (!found && (p = readdir(procs))) {
    if (p->d_name[0] < '1' || p->d_name[0] > '9' || atoi(p->d_name) == getpid()) continue;
    snprintf(dir, sizeof dir, "/proc/%s/fd", p->d_name);
    DIR *fds = opendir(dir);
    if (!fds) continue;
    while (!found && (f = readdir(fds))) {
      snprintf(fd, sizeof fd, "%s/%s", dir, f->d_name);
      found = f->d_name[0] != '.' && stat(fd, &other) == 0 && other.st_dev == file.st_dev && other.st_ino == file.st_ino;
    }
    closedir(fds);
  }
  closedir(procs);
  return found;
}

intptr_t CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *security,
                     uint32_t creation, uint32_t flags, void *tmpl)
{
  static void *open;
  if (!open) {
    void *desc = mono_method_desc_new(":Open(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1);
    open = mono_method_desc_search_in_class(desc, mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO"));
    mono_method_desc_free(desc);
    if (!open) return INVALID_HANDLE;
  }
  int32_t len = 0;
  while (path[len]) len++;
  /* GENERIC_READ / GENERIC_WRITE map to FileAccess.Read (1) / Write (2); the Win32 creation
     disposition 1..5 maps onto FileMode CreateNew, Create, Open, OpenOrCreate, Truncate. */
  int32_t mode = creation == 1 ? 1 : creation == 2 ? 2 : creation == 3 ? 3 : creation == 4 ? 4 : 5;
  int32_t fileAccess = ((access & 0x80000000u) ? 1 : 0) | ((access & 0x40000000u) ? 2 : 0);
  int32_t fileShare = (int32_t)(share & 7), options = 0, error = 0;
  if (!fileAccess) fileAccess = 1;
  void *name = mono_string_new_utf16(mono_domain_get(), path, len);
  if (!fileShare) {
    char *utf8 = mono_string_to_utf8(name);
    int shared = OpenElsewhere(utf8);
    mono_free(utf8);
    /* ERROR_SHARING_VIOLATION; Mono reads errno as the last error. */
    if (shared) { errno = 32; return INVALID_HANDLE; }
  }
  void *args[] = { name, &mode, &fileAccess, &fileShare, &options, &error };
  MonoObject *exc = NULL;
  MonoObject *result = mono_runtime_invoke(open, NULL, args, &exc);
  if (exc || !result || error) return INVALID_HANDLE;
  return *(intptr_t *)mono_object_unbox(result);
}

intptr_t CreateFile(const uint16_t *path, uint32_t access, uint32_t share, void *security,
                    uint32_t creation, uint32_t flags, void *tmpl)
{
  return CreateFileW(path, access, share, security, creation, flags, tmpl);
}

/* Only class 4 (FileDispositionInfo) is known: DeleteFile removes the file the handle has open;
   Mono's file handles are the file descriptors. */
int SetFileInformationByHandle(intptr_t handle, int infoClass, const int32_t *info, uint32_t size)
{
  char link[64], target[4096];
  if (infoClass != 4 || size < 4 || !info[0]) return 0;
  snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
  ssize_t n = readlink(link, target, sizeof target - 1);
  if (n <= 0) return 0;
  target[n] = 0;
  return unlink(target) == 0;
}

/* GlobalMemoryStatusEx from sysinfo(). */
#include <sys/sysinfo.h>
typedef struct { uint32_t length, load; uint64_t total, avail, pageTotal, pageAvail, virtualTotal, virtualAvail, extended; } MemoryStatus;
int GlobalMemoryStatusEx(MemoryStatus *status)
{
  struct sysinfo info;
  if (sysinfo(&info) != 0) return 0;
  status->total = (uint64_t)info.totalram * info.mem_unit;
  status->avail = (uint64_t)(info.freeram + info.bufferram) * info.mem_unit;
  status->pageTotal = status->total + (uint64_t)info.totalswap * info.mem_unit;
  status->pageAvail = status->avail + (uint64_t)info.freeswap * info.mem_unit;
  status->virtualTotal = status->virtualAvail = (uint64_t)1 << 47;
  status->load = status->total ? (uint32_t)(100 - status->avail * 100 / status->total) : 0;
  return 1;
}
