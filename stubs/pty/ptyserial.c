/*
 * Stand-in for the modem lines of a real serial port, for LD_PRELOAD.
 * Mono's SerialPort.Open fails on a pty (as made by socat) because the modem-line ioctls
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC answer "Inappropriate ioctl for device" there. This
 * library answers those four on a pty the way a real port does, keeping the line state per
 * descriptor; every other call, and those four on any other descriptor, go to the real ioctl.
 * Build: gcc -shared -fPIC -o stubs/pty/libptyserial.so stubs/pty/ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAXFD 4096
static int lines[MAXFD];
static char known[MAXFD];

static int is_pty(int fd)
{
    char link[64], path[256];
    ssize_t n;
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    n = readlink(link, path, sizeof path - 1);
    if (n <= 0)
        return 0;
    path[n] = 0;
    return strncmp(path, "/dev/pts/", 9) == 0 || strcmp(path, "/dev/ptmx") == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int ret, saved;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret == 0 || fd < 0 || fd >= MAXFD || arg == NULL)
        return ret;
    if (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
        return ret;
    saved = errno;
    if (!is_pty(fd)) {
        errno = saved;
        return ret;
    }
    /* A port nobody has set yet shows its outputs raised and the far end present. */
    if (!known[fd]) {
        lines[fd] = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        known[fd] = 1;
    }
    switch (request) {
    case TIOCMGET: *(int *)arg = lines[fd]; break;
    case TIOCMSET: lines[fd] = *(int *)arg; break;
    case TIOCMBIS: lines[fd] |= *(int *)arg; break;
    case TIOCMBIC: lines[fd] &= ~*(int *)arg; break;
    }
    return 0;
}
