/*
 * Stand-in for the modem lines of a PC serial port, for a pseudo-terminal (e.g. a socat pty pair)
 * used as one. Mono's SerialPort sets DTR and RTS when it opens a port, which a pseudo-terminal
 * refuses (ENOTTY), so the open fails. Loaded with LD_PRELOAD=bin/libserialpty.so, this takes the
 * modem-line ioctls that a terminal refuses as done, with all lines off; every other call is passed on.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int res;
    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    res = real_ioctl(fd, request, arg);
    if (res < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return res;
}
