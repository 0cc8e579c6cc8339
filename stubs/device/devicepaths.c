/*
 * Part of the device stand-in: the field computer names its files with '\' separators. Preloaded
 * into the programs (LD_PRELOAD, by start.sh and test.sh), this library maps each path that holds
 * a '\' the way MONO_IOMAP maps it for the calls that follow it: every '\' becomes '/', and a path
 * whose first '\' starts an element (a rooted device path such as \WINDOWS\Ping.exe, which the
 * framework may have put after the current folder) starts from the root. Mono 6.8 here takes such
 * paths literally in File.Exists, File.Delete, Directory.* and Process.Start; with this library
 * every call names the same file. Only the path calls that Mono imports are wrapped.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>
#include <utime.h>

static const char *map(const char *path, char *buf)
{
	const char *first;
	size_t i;

	if (path == NULL || (first = strchr(path, '\\')) == NULL)
		return path;
	if (first != path && first[-1] == '/')
		path = first;
	for (i = 0; path[i] != '\0' && i < PATH_MAX - 1; i++)
		buf[i] = path[i] == '\\' ? '/' : path[i];
	buf[i] = '\0';
	return buf;
}

#define REAL(name) static __typeof__(name) *real; if (!real) real = (__typeof__(name) *)dlsym(RTLD_NEXT, #name)
#define ONE_PATH(type, name, params, args) \
	type name params { char buf[PATH_MAX]; REAL(name); path = map(path, buf); return real args; }
#define TWO_PATHS(type, name, params, args) \
	type name params { char buf[PATH_MAX], buf2[PATH_MAX]; REAL(name); from = map(from, buf); to = map(to, buf2); return real args; }

ONE_PATH(int, stat, (const char *path, struct stat *st), (path, st))
ONE_PATH(int, lstat, (const char *path, struct stat *st), (path, st))
ONE_PATH(int, access, (const char *path, int mode), (path, mode))
ONE_PATH(int, unlink, (const char *path), (path))
ONE_PATH(int, mkdir, (const char *path, mode_t mode), (path, mode))
ONE_PATH(int, rmdir, (const char *path), (path))
ONE_PATH(DIR *, opendir, (const char *path), (path))
ONE_PATH(int, chdir, (const char *path), (path))
ONE_PATH(int, chmod, (const char *path, mode_t mode), (path, mode))
ONE_PATH(ssize_t, readlink, (const char *restrict path, char *restrict target, size_t size), (path, target, size))
ONE_PATH(char *, realpath, (const char *restrict path, char *restrict resolved), (path, resolved))
ONE_PATH(int, utime, (const char *path, const struct utimbuf *times), (path, times))
ONE_PATH(int, utimes, (const char *path, const struct timeval times[2]), (path, times))
ONE_PATH(FILE *, fopen, (const char *restrict path, const char *restrict mode), (path, mode))
ONE_PATH(int, execv, (const char *path, char *const argv[]), (path, argv))
ONE_PATH(int, execve, (const char *path, char *const argv[], char *const envp[]), (path, argv, envp))
ONE_PATH(int, execvp, (const char *path, char *const argv[]), (path, argv))
TWO_PATHS(int, rename, (const char *from, const char *to), (from, to))
TWO_PATHS(int, link, (const char *from, const char *to), (from, to))
TWO_PATHS(int, symlink, (const char *from, const char *to), (from, to))

int open(const char *path, int flags, ...)
{
	char buf[PATH_MAX];
	mode_t mode = 0;
	va_list args;
	REAL(open);

	if (flags & (O_CREAT | O_TMPFILE)) {
		va_start(args, flags);
		mode = va_arg(args, mode_t);
		va_end(args);
	}
	return real(map(path, buf), flags, mode);
}
