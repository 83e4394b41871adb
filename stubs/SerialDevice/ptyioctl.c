/*
 * Stand-in for the modem lines of a real serial port (LD_PRELOAD library).
 * A pseudo-terminal has no DTR/RTS lines, so the modem-line ioctls fail with ENOTTY and Mono's
 * SerialPort.Open gives up ("Inappropriate ioctl for device"). This library passes every ioctl
 * on to the C library and answers only TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC with success
 * when the real call fails with ENOTTY (TIOCMGET then reports no lines set).
 * Build: build.sh; use: LD_PRELOAD=stubs/SerialDevice/libptyioctl.so mono program.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
