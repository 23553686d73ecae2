/*
 * ptyshim: an LD_PRELOAD stand-in for the modem lines of a serial port, for use on a pty.
 *
 * A pty has no modem lines: the kernel answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC (and the
 * break ioctls) with ENOTTY, and Mono 6.8's SerialPort then fails to open it ("Inappropriate
 * ioctl for device"). This shim passes every ioctl to libc first; only when a modem-line or
 * break ioctl on a terminal fails with ENOTTY/EINVAL does it answer itself: DTR and RTS are kept
 * per descriptor as set, CTS, DSR and CD read as asserted (a device is on the line).
 *
 * Build: gcc -shared -fPIC -O2 -o ptyshim.so ptyshim.c -ldl
 * Use:   LD_PRELOAD=/path/ptyshim.so mono SensorConfig.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define MAX_FD 4096
#define OUT_LINES (TIOCM_DTR | TIOCM_RTS)
#define IN_LINES (TIOCM_CTS | TIOCM_DSR | TIOCM_CAR)

static int lines[MAX_FD];
static unsigned char known[MAX_FD];

static int (*real_ioctl)(int, unsigned long, ...);

static int *lines_of(int fd)
{
	if (fd < 0 || fd >= MAX_FD)
		return NULL;
	if (!known[fd]) {
		known[fd] = 1;
		lines[fd] = OUT_LINES;
	}
	return &lines[fd];
}

int ioctl(int fd, unsigned long request, ...)
{
	va_list ap;
	void *arg;
	int rc, err, *l;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);

	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	rc = real_ioctl(fd, request, arg);
	if (rc != -1)
		return rc;
	err = errno;
	if ((err != ENOTTY && err != EINVAL) || !isatty(fd) || (l = lines_of(fd)) == NULL) {
		errno = err;
		return rc;
	}

	switch (request) {
	case TIOCMGET:
		*(int *)arg = (*l & OUT_LINES) | IN_LINES;
		return 0;
	case TIOCMSET:
		*l = *(int *)arg & OUT_LINES;
		return 0;
	case TIOCMBIS:
		*l |= *(int *)arg & OUT_LINES;
		return 0;
	case TIOCMBIC:
		*l &= ~(*(int *)arg & OUT_LINES);
		return 0;
	case TIOCSBRK:
	case TIOCCBRK:
		return 0;
	}
	errno = err;
	return rc;
}
