/*
 * kernel32 stand-in: Windows' serial API is not to be had on Linux. This small library is what
 * .NET loads for [DllImport("kernel32.dll")] in CommClass.cs, and it does the called functions'
 * work over POSIX termios. "\\.\COMn" is the file COMn in the ports folder: $TF3000_PORTS, or
 * /tmp/tf3000-ports when that is unset. A handle is the file descriptor, -1 on failure.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef struct
{
	unsigned int DCBlength, BaudRate, flags;
	unsigned short wReserved, XonLim, XoffLim;
	unsigned char ByteSize, Parity, StopBits, XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
	unsigned short wReserved1;
} DCB;

typedef struct
{
	int ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant;
	int WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

#define MAX_HANDLES 1024
static struct { int open; COMMTIMEOUTS timeouts; } handles[MAX_HANDLES];

static const struct { speed_t code; unsigned int rate; } speeds[] =
{
	{B1200, 1200}, {B2400, 2400}, {B4800, 4800}, {B9600, 9600},
	{B19200, 19200}, {B38400, 38400}, {B57600, 57600}, {B115200, 115200}
};
#define SPEEDS (sizeof speeds / sizeof speeds[0])

static int valid(int h)
{
	return h >= 0 && h < MAX_HANDLES && handles[h].open;
}

static long long now_ms(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

int CreateFile(const char *name, unsigned int access, int share, int security, int disposition, int flags, int templ)
{
	const char *dir = getenv("TF3000_PORTS");
	const char *port = strrchr(name, '\\');
	char path[4096];
	int h;

	snprintf(path, sizeof path, "%s/%s", dir ? dir : "/tmp/tf3000-ports", port ? port + 1 : name);
	h = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK);
	if (h < 0)
		return -1;
	/* share mode 0: nobody else may have the port open */
	if (h >= MAX_HANDLES || flock(h, LOCK_EX | LOCK_NB) != 0)
	{
		close(h);
		return -1;
	}
	fcntl(h, F_SETFL, 0);
	memset(&handles[h], 0, sizeof handles[h]);
	handles[h].open = 1;
	return h;
}

int GetCommState(int h, DCB *dcb)
{
	struct termios t;
	size_t i;

	if (!valid(h) || tcgetattr(h, &t) != 0)
		return 0;
	dcb->BaudRate = 0;
	for (i = 0; i < SPEEDS; i++)
		if (speeds[i].code == cfgetospeed(&t))
			dcb->BaudRate = speeds[i].rate;
	dcb->ByteSize = (t.c_cflag & CSIZE) == CS5 ? 5 : (t.c_cflag & CSIZE) == CS6 ? 6 : (t.c_cflag & CSIZE) == CS7 ? 7 : 8;
	dcb->Parity = !(t.c_cflag & PARENB) ? 0 : (t.c_cflag & CMSPAR) ? ((t.c_cflag & PARODD) ? 3 : 4) : ((t.c_cflag & PARODD) ? 1 : 2);
	dcb->StopBits = (t.c_cflag & CSTOPB) ? 2 : 0;
	return 1;
}

int SetCommState(int h, DCB *dcb)
{
	static const tcflag_t sizes[] = {CS5, CS6, CS7, CS8};
	struct termios t;
	size_t i;

	if (!valid(h) || tcgetattr(h, &t) != 0 || dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4)
		return 0;
	for (i = 0; i < SPEEDS && speeds[i].rate != dcb->BaudRate; i++)
		;
	if (i == SPEEDS)
		return 0;
	cfmakeraw(&t);
	cfsetspeed(&t, speeds[i].code);
	t.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB);
	t.c_cflag |= CLOCAL | CREAD | sizes[dcb->ByteSize - 5];
	/* NOPARITY 0, ODDPARITY 1, EVENPARITY 2, MARKPARITY 3, SPACEPARITY 4 */
	if (dcb->Parity != 0)
		t.c_cflag |= PARENB | (dcb->Parity >= 3 ? CMSPAR : 0) | (dcb->Parity == 1 || dcb->Parity == 3 ? PARODD : 0);
	if (dcb->flags & 2)	/* fParity */
		t.c_iflag |= INPCK;
	/* ONESTOPBIT 0, ONE5STOPBITS 1, TWOSTOPBITS 2 */
	if (dcb->StopBits != 0)
		t.c_cflag |= CSTOPB;
	t.c_cc[VMIN] = 1;
	t.c_cc[VTIME] = 0;
	return tcsetattr(h, TCSANOW, &t) == 0;
}

int GetCommTimeouts(int h, COMMTIMEOUTS *timeouts)
{
	if (!valid(h))
		return 0;
	*timeouts = handles[h].timeouts;
	return 1;
}

int SetCommTimeouts(int h, COMMTIMEOUTS *timeouts)
{
	if (!valid(h))
		return 0;
	handles[h].timeouts = *timeouts;
	return 1;
}

/* Waits for up to n bytes until multiplier * n + constant ms have passed; with all read timeouts 0, for all n. */
int ReadFile(int h, unsigned char *buffer, int n, int *read_, int overlapped)
{
	COMMTIMEOUTS *t;
	int forever;
	long long end;

	*read_ = 0;
	if (!valid(h))
		return 0;
	t = &handles[h].timeouts;
	forever = !t->ReadIntervalTimeout && !t->ReadTotalTimeoutMultiplier && !t->ReadTotalTimeoutConstant;
	end = now_ms() + (long long)t->ReadTotalTimeoutMultiplier * n + t->ReadTotalTimeoutConstant;
	while (*read_ < n)
	{
		long long left = end - now_ms();
		struct pollfd p = {h, POLLIN, 0};
		int r = poll(&p, 1, forever ? -1 : left > 0 ? (int)left : 0);
		ssize_t k;

		if (r < 0 && errno == EINTR)
			continue;
		if (r <= 0)
			return r == 0;
		k = read(h, buffer + *read_, n - *read_);
		if (k <= 0)
			return 0;
		*read_ += k;
	}
	return 1;
}

int WriteFile(int h, const unsigned char *buffer, int n, int *written, int overlapped)
{
	*written = 0;
	if (!valid(h))
		return 0;
	while (*written < n)
	{
		ssize_t k = write(h, buffer + *written, n - *written);

		if (k < 0 && errno == EINTR)
			continue;
		if (k < 0)
			return 0;
		*written += k;
	}
	return 1;
}

int CloseHandle(int h)
{
	if (!valid(h))
		return 0;
	handles[h].open = 0;
	return close(h) == 0;
}

/* PURGE_TXCLEAR 4, PURGE_RXCLEAR 8 */
int PurgeComm(int h, unsigned short flags)
{
	if (!valid(h))
		return 0;
	if (flags & 4)
		tcflush(h, TCOFLUSH);
	if (flags & 8)
		tcflush(h, TCIFLUSH);
	return 1;
}

int FlushFileBuffers(int h)
{
	return valid(h) && tcdrain(h) == 0;
}

/* SETRTS 3, CLRRTS 4, SETDTR 5, CLRDTR 6 */
int EscapeCommFunction(int h, unsigned short function)
{
	int line = function == 3 || function == 4 ? TIOCM_RTS : TIOCM_DTR;

	if (!valid(h) || function < 3 || function > 6)
		return 0;
	return ioctl(h, function == 3 || function == 5 ? TIOCMBIS : TIOCMBIC, &line) == 0;
}
