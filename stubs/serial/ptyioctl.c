/*
 * Stand-in for a serial device's modem-control lines, for LD_PRELOAD. A pseudo-terminal
 * (one end of a socat pair, which stands in for the serial line) has no DTR or RTS, and
 * refuses the modem ioctls that Mono's SerialPort.Open always sends. This ioctl passes every
 * call on, and answers success where TIOCMBIS, TIOCMBIC, TIOCMGET or TIOCMSET fail with ENOTTY.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (next == NULL)
        next = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    ret = next(fd, request, arg);
    if (ret == -1 && errno == ENOTTY
        && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET && arg != NULL)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return ret;
}
