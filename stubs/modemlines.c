/* Stand-in for a serial adapter's modem lines (DTR, RTS and the rest), which a
 * pseudo-terminal does not have. Preloaded into the program with LD_PRELOAD, it lets
 * Mono's SerialPort open the receiver stand-in's pseudo-terminal: every ioctl goes to the
 * real one, and a TIOCMGET or TIOCMSET that fails with ENOTTY succeeds instead, all
 * signals 0. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*realIoctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (realIoctl == NULL)
    {
        realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }
    result = realIoctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
        {
            *(int *)arg = 0;
        }
        return 0;
    }
    return result;
}
