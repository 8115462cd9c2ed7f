/* Stand-in for the modem lines of a real serial port. Mono's SerialPort reads and sets them with
 * TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC, which fail with ENOTTY on a pseudo-terminal, so it
 * cannot open one. Preloaded (LD_PRELOAD), this library answers those four as a line with no
 * signals: TIOCMGET gives 0, the others do nothing. Built by stubs/run. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result < 0 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
