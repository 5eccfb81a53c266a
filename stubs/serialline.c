/*
 * Stand-in for a UART's serial line under Mono (preload library, LD_PRELOAD). A pseudo-terminal
 * takes the place of the serial port, but it has no modem-control lines and its driver drops the
 * parity and data bits, so Mono's SerialPort cannot open it or set them. Here the modem-control
 * ioctls succeed where the pseudo-terminal refuses them, tcsetattr's EINVAL counts as success, and
 * each line setting made on /dev/pts/N is recorded, as "c_cflag speed", in $SERIAL_LINE_DIR/lineN,
 * where the device stand-in (device.py) reads it.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    if (!real)
        real = dlsym(RTLD_NEXT, "ioctl");
    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        result = 0;
    }
    return result;
}

int tcsetattr(int fd, int actions, const struct termios *settings)
{
    static int (*real)(int, int, const struct termios *);
    const char *dir = getenv("SERIAL_LINE_DIR");
    const char *name;
    char path[4096];
    FILE *file;
    int result;

    if (!real)
        real = dlsym(RTLD_NEXT, "tcsetattr");
    result = real(fd, actions, settings);
    if (result == -1 && errno == EINVAL)
        result = 0;
    if (result == 0 && dir && (name = ttyname(fd)) && strncmp(name, "/dev/pts/", 9) == 0)
    {
        snprintf(path, sizeof path, "%s/line%s", dir, name + 9);
        file = fopen(path, "w");
        if (file)
        {
            fprintf(file, "%u %u\n", (unsigned)settings->c_cflag, (unsigned)cfgetospeed(settings));
            fclose(file);
        }
    }
    return result;
}
