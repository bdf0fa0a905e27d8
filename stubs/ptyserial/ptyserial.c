/*
 * Stand-in for a serial device's modem lines: a preload library for runs that use a pty as the
 * serial line (see "Serial line on a pty" in README.md). A pty has no modem lines, so the
 * TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC ioctls fail on it with ENOTTY, and Mono's
 * SerialPort.Open(), which sets DTR and RTS through them, fails with "Inappropriate ioctl for
 * device". Loaded with LD_PRELOAD, this library keeps the lines' bits for each such terminal
 * descriptor and answers those four requests from them; every other call goes to the real ioctl.
 *
 * Build: gcc -shared -fPIC -o stubs/ptyserial/bin/ptyserial.so stubs/ptyserial/ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FDS 4096

static int modem_lines[MAX_FDS];

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	void *arg;
	int result, *bits;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	result = real_ioctl(fd, request, arg);
	if (result == 0 || errno != ENOTTY || fd < 0 || fd >= MAX_FDS || !isatty(fd))
		return result;

	bits = (int *)arg;
	switch (request) {
	case TIOCMGET: *bits = modem_lines[fd]; break;
	case TIOCMSET: modem_lines[fd] = *bits; break;
	case TIOCMBIS: modem_lines[fd] |= *bits; break;
	case TIOCMBIC: modem_lines[fd] &= ~*bits; break;
	default: return result;
	}
	return 0;
}
