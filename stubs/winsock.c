/* Stand-in for Winsock's SIO_UDP_CONNRESET control code (0x9800000C), which the service sets on
 * its UDP socket and Mono's Socket.IOControl can't pass on Linux. Loaded with LD_PRELOAD, this
 * ioctl answers 0 for that code and hands every other call on to libc's. Unconnected UDP sockets
 * on Linux report no connection resets, so there is nothing to switch off. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>

#define SIO_UDP_CONNRESET 0x9800000CU

int ioctl(int fd, unsigned long request, ...)
{
    static int (*libc_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;

    if ((unsigned int)request == SIO_UDP_CONNRESET)
        return 0;
    if (!libc_ioctl)
        libc_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    return libc_ioctl(fd, request, arg);
}
