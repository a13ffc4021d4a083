/* A stand-in for the serial cable's modem-control lines. Loaded with LD_PRELOAD, it lets Mono's
 * SerialPort open a pseudo-terminal: the modem-control ioctls (TIOCMGET, TIOCMSET, TIOCMBIS,
 * TIOCMBIC), which a pty refuses, answer success there. Every other call goes to the real ioctl.
 * A pty cannot hold the parity bit, and glibc's tcsetattr answers EINVAL when PARENB did not
 * stick; on a pty that EINVAL counts as success (what the pty can hold is already applied). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

static int is_pty(int fd)
{
    char name[64];
    return ttyname_r(fd, name, sizeof name) == 0 && strncmp(name, "/dev/pts/", 9) == 0;
}

int tcsetattr(int fd, int actions, const struct termios *settings)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    int result = real_tcsetattr(fd, actions, settings);
    if (result < 0 && errno == EINVAL && is_pty(fd)) {
        errno = 0;
        return 0;
    }
    return result;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result < 0 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (is_pty(fd)) {
            if (request == TIOCMGET && arg)
                *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CAR;
            errno = 0;
            return 0;
        }
    }
    return result;
}
