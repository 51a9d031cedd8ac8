/* Stands in for the modem lines (DTR/RTS) of a serial adapter: on a pseudo-terminal, which refuses them,
   TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC answer from bits kept in the process. Use with LD_PRELOAD. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int modem_bits;

static int is_pty(int fd)
{
    struct stat st;
    if (fstat(fd, &st) != 0 || !S_ISCHR(st.st_mode))
        return 0;
    unsigned int ma = major(st.st_rdev);
    return (ma >= 128 && ma <= 143) || (ma == 5 && minor(st.st_rdev) == 2);
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == 0 || (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
        || !is_pty(fd))
        return result;
    int *bits = arg;
    if (request == TIOCMGET)
        *bits = modem_bits;
    else if (request == TIOCMSET)
        modem_bits = *bits;
    else if (request == TIOCMBIS)
        modem_bits |= *bits;
    else
        modem_bits &= ~*bits;
    return 0;
}
