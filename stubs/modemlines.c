/* Stand-in for a 3G modem's serial lines: an LD_PRELOAD library for use with stubs/modem.py.
 * A pseudo-terminal has no modem-control lines and no serial info, which Mono's
 * SerialPort.Open() asks for. Only where the real ioctl fails with ENOTTY on a terminal, this
 * answers those requests from lines it keeps; every other call is the real one.
 * Build: gcc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <unistd.h>
#include <sys/ioctl.h>
#include <linux/serial.h>

static int lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl) real_ioctl = dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result != -1 || errno != ENOTTY || !isatty(fd)) return result;

    switch (request)
    {
    case TIOCMGET: *(int *)arg = lines; return 0;
    case TIOCMSET: lines = *(int *)arg; return 0;
    case TIOCMBIS: lines |= *(int *)arg; return 0;
    case TIOCMBIC: lines &= ~*(int *)arg; return 0;
    case TIOCGSERIAL: memset(arg, 0, sizeof(struct serial_struct)); return 0;
    case TIOCSSERIAL: return 0;
    }
    errno = ENOTTY;
    return -1;
}
