/* Stands in for a USB flash drive that is plugged in: while the folder named by USB_DRIVE exists, an open of
   /proc/self/mountinfo answers with the real lines plus one that mounts that folder as vfat, which .NET lists
   as a removable drive. Removing the folder pulls the drive out. Use with LD_PRELOAD. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

int open64(const char *path, int flags, ...)
{
    static int (*real_open64)(const char *, int, ...);
    va_list ap;
    va_start(ap, flags);
    mode_t mode = (flags & (O_CREAT | O_TMPFILE)) ? va_arg(ap, mode_t) : 0;
    va_end(ap);
    if (!real_open64)
        real_open64 = (int (*)(const char *, int, ...))dlsym(RTLD_NEXT, "open64");
    int real = real_open64(path, flags, mode);
    const char *drive = getenv("USB_DRIVE");
    struct stat st;
    if (real < 0 || strcmp(path, "/proc/self/mountinfo") != 0 || !drive || stat(drive, &st) != 0 || !S_ISDIR(st.st_mode))
        return real;

    int copy = memfd_create("mountinfo", MFD_CLOEXEC);
    if (copy < 0)
    {
        close(real);
        return copy;
    }
    char buffer[4096];
    ssize_t count;
    while ((count = read(real, buffer, sizeof buffer)) > 0)
        write(copy, buffer, count);
    close(real);
    dprintf(copy, "9999 1 0:999 / %s rw,relatime - vfat /dev/sdz1 rw\n", drive);
    lseek(copy, 0, SEEK_SET);
    return copy;
}
