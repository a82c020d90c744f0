/* Part of the device stand-in: a preload library for Mono on a pseudo-terminal. Mono's
   SerialPort.Open sets DTR and RTS through the TIOCM* ioctls, which a pty refuses with ENOTTY.
   Where the real call fails so, TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC succeed instead, and
   TIOCMGET answers that no line is set. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result < 0 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
