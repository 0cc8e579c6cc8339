/*
 * Stand-in for the Windows CE OS library coredll, built to libcoredll.so by coredll.targets.
 * Only the functions that ConnectionManager and GlobalInfo import: the stdio path pair that
 * sends a started child's output to a file, ShowWindow, and a RAS dialer with no VPN behind it.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_PATH_UNITS 260

/* Writes the path of stdio stream id as UTF-16 into buf (len units, terminator included). A
 * stream that is no file (a pipe or socket) is kept open on a spare descriptor, and its
 * /proc/self/fd path is reported, so that SetStdioPathW can put it back. */
int GetStdioPathW(uint32_t id, uint16_t *buf, uint32_t *len)
{
	char link[64], path[4096];
	ssize_t n;
	uint32_t i;

	snprintf(link, sizeof link, "/proc/self/fd/%u", id);
	n = readlink(link, path, sizeof path - 1);
	if (n < 0)
		return 0;
	path[n] = '\0';
	if (path[0] != '/') {
		int spare = fcntl((int)id, F_DUPFD_CLOEXEC, 10);
		if (spare < 0)
			return 0;
		snprintf(path, sizeof path, "/proc/self/fd/%d", spare);
	}
	n = (ssize_t)strlen(path);
	if ((uint32_t)n + 1 > *len)
		return 0;
	for (i = 0; i < (uint32_t)n; i++)
		buf[i] = (unsigned char)path[i];
	buf[n] = 0;
	*len = (uint32_t)n + 1;
	return 1;
}

/* Opens path (at most 260 units, '\' as separator) for appending and puts it on stdio stream id,
 * so that a child started next inherits it. */
int SetStdioPathW(uint32_t id, const uint16_t *pwszBuf)
{
	char path[MAX_PATH_UNITS + 1];
	int i, fd, spare;

	for (i = 0; i < MAX_PATH_UNITS && pwszBuf[i] != 0; i++)
		path[i] = pwszBuf[i] == '\\' ? '/' : (char)pwszBuf[i];
	path[i] = '\0';

	fd = open(path, O_WRONLY | O_APPEND | O_CREAT, 0644);
	if (fd < 0)
		return 0;
	dup2(fd, (int)id);
	close(fd);
	if (sscanf(path, "/proc/self/fd/%d", &spare) == 1 && spare >= 10)
		close(spare);
	return 1;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
	return 0;
}

/* Succeeds with a new connection handle when the RASDIALPARAMS block names an entry (UTF-16
 * from byte 4); 623 is ERROR_CANNOT_FIND_PHONEBOOK_ENTRY. */
uint32_t RasDial(void *dialExtensions, void *phoneBookPath, const uint8_t *rasDialParam,
	uint32_t notifierType, void *notifier, intptr_t *pRasConn)
{
	static intptr_t lastConnection;
	const uint16_t *entryName = (const uint16_t *)(rasDialParam + 4);

	if (entryName[0] == 0)
		return 623;
	*pRasConn = ++lastConnection;
	return 0;
}

uint32_t RasHangUp(intptr_t rasConn)
{
	return 0;
}
