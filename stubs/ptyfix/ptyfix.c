/*
 * Stand-in for the modem-control ioctls of a real serial port, for pseudo-terminals. Preloaded
 * (LD_PRELOAD=build/libptyfix.so) into Mono, its ioctl passes every call on to the real ioctl;
 * where TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC fail with ENOTTY (a pty has no DTR/RTS lines)
 * it answers success instead, with no signals set for TIOCMGET, so that Mono's SerialPort can
 * open a pty such as the one the mount simulator (stubs/MountSim) serves.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

typedef int (*ioctl_fn)(int, unsigned long, ...);

/** The next ioctl in the lookup order (libc's), found on first use. */
static ioctl_fn _realIoctl;

/** Whether request is one of the modem-control requests that a pty refuses. */
static int is_modem_request(unsigned long request)
{
    return request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;
}

/** Passes the call on; turns an ENOTTY from a modem-control request into success. */
int ioctl(int fd, unsigned long request, ...)
{
    va_list args;
    void *arg;
    int result;
    int savedErrno;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!_realIoctl)
    {
        _realIoctl = (ioctl_fn)dlsym(RTLD_NEXT, "ioctl");
        if (!_realIoctl)
        {
            errno = ENOSYS;
            return -1;
        }
    }

    savedErrno = errno;
    result = _realIoctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && is_modem_request(request))
    {
        if (request == TIOCMGET && arg)
        {
            *(int *)arg = 0;
        }
        errno = savedErrno;
        return 0;
    }
    return result;
}
