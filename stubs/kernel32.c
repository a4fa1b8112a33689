/*	Stand-in for the console of Windows' kernel32.dll: one console with a screen buffer of cells, a
	cursor and cooked line input, whose interpreter runs through /bin/sh on pipes. What the
	interpreter writes goes into the screen buffer and to this process's stdout. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>
#include "win32.h"

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87

typedef struct { HANDLE hProcess, hThread; uint32_t dwProcessId, dwThreadId; } PROCESS_INFORMATION;

extern char **environ;
SMALL_RECT consoleWindow;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int consoles;		/* how many consoles were allocated: each gets a window handle of its own */
static HWND window;		/* the console's window, NULL while there is no console */
static WCHAR *cells;		/* the screen buffer, size.X by size.Y cells */
static COORD size, cursor;
static WCHAR line[1024];	/* the input line being typed */
static int length, input = -1;	/* its length, and the pipe to the interpreter's stdin */

static int at(void)
{
	return cursor.Y * size.X + cursor.X;
}

/*	moves the cursor to cell i, scrolling the buffer at its end */
static void go(int i)
{
	if (i >= size.X * size.Y)
	{
		memmove(cells, cells + size.X, (size.Y - 1) * size.X * sizeof *cells);
		for (int x = 0; x < size.X; x++)
			cells[(size.Y - 1) * size.X + x] = ' ';
		i -= size.X;
	}
	cursor.X = i % size.X;
	cursor.Y = i / size.X;
}

/*	writes c at the cursor as processed output */
static void put(int c)
{
	if (c == '\r')
		cursor.X = 0;
	else if (c == '\n')
		go((cursor.Y + 1) * size.X);
	else if (c == '\b')
		cursor.X -= cursor.X > 0;
	else
	{
		cells[at()] = c;
		go(at() + 1);
	}
}

/*	blanks the n cells before the cursor and moves it back to the first of them */
static void erase(int n)
{
	int from = at() > n ? at() - n : 0;
	go(from);
	for (int i = from; i < from + n; i++)
		cells[i] = ' ';
}

/*	cooked line input: echoes a key at the cursor, and hands the line to the interpreter on Enter */
static void key(int c)
{
	if (c == '\r')
	{
		char s[sizeof line / sizeof *line * 3 + 1];
		int n = 0;
		for (int i = 0; i < length; i++)
			if (line[i] < 0x80)
				s[n++] = line[i];
			else if (line[i] < 0x800)
				n += sprintf(s + n, "%c%c", 0xC0 | line[i] >> 6, 0x80 | (line[i] & 0x3F));
			else
				n += sprintf(s + n, "%c%c%c", 0xE0 | line[i] >> 12, 0x80 | (line[i] >> 6 & 0x3F), 0x80 | (line[i] & 0x3F));
		s[n++] = '\n';
		put('\n');
		length = 0;
		if (write(input, s, n) < 0)
			perror("console input");
	}
	else if (c == '\b')
	{
		if (length)
			erase(1), length--;
	}
	else if (c == 0x1B)
		erase(length), length = 0;
	else if (length < (int)(sizeof line / sizeof *line))
		put(line[length++] = c);
}

static void *reader(void *fd)
{
	char b[4096];
	ssize_t n;
	while ((n = read((intptr_t)fd, b, sizeof b)) > 0)
	{
		pthread_mutex_lock(&lock);
		for (ssize_t i = 0; cells && i < n; i++)
			put((unsigned char)b[i]);
		pthread_mutex_unlock(&lock);
		if (write(1, b, n) < 0)
			break;
	}
	close((intptr_t)fd);
	return NULL;
}

static void *reaper(void *pid)
{
	int status;
	waitpid((intptr_t)pid, &status, 0);
	return NULL;
}

BOOL AllocConsole(void)
{
	pthread_mutex_lock(&lock);
	BOOL ok = !window;
	if (ok)
	{
		window = (HWND)(intptr_t)(0x10000 + 0x10 * ++consoles);
		size = (COORD){ 80, 300 };
		cursor = (COORD){ 0, 0 };
		consoleWindow = (SMALL_RECT){ 0, 0, 79, 24 };
		cells = malloc(size.X * size.Y * sizeof *cells);
		for (int i = 0; i < size.X * size.Y; i++)
			cells[i] = ' ';
	}
	else
		errno = ERROR_ACCESS_DENIED;
	pthread_mutex_unlock(&lock);
	return ok;
}

BOOL FreeConsole(void)
{
	pthread_mutex_lock(&lock);
	free(cells);
	cells = NULL;
	window = NULL;
	if (input >= 0)
		close(input);
	input = -1;
	length = 0;
	pthread_mutex_unlock(&lock);
	return TRUE;
}

HWND GetConsoleWindow(void)
{
	return window;
}

HANDLE GetStdHandle(int nStdHandle)
{
	return window ? (HANDLE)(intptr_t)(nStdHandle == STD_INPUT_HANDLE ? 3 : 7) : NULL;
}

BOOL SetConsoleCtrlHandler(void *HandlerRoutine, BOOL Add)
{
	return TRUE;
}

BOOL GetCurrentConsoleFont(HANDLE hConsoleOutput, BOOL bMaximumWindow, CONSOLE_FONT_INFO *lpConsoleCurrentFont)
{
	*lpConsoleCurrentFont = (CONSOLE_FONT_INFO){ 0, { 8, 16 } };
	return TRUE;
}

BOOL GetConsoleScreenBufferInfo(HANDLE hConsoleOutput, CONSOLE_SCREEN_BUFFER_INFO *lpConsoleScreenBufferInfo)
{
	pthread_mutex_lock(&lock);
	*lpConsoleScreenBufferInfo = (CONSOLE_SCREEN_BUFFER_INFO){ size, cursor, 7, consoleWindow, size };
	pthread_mutex_unlock(&lock);
	return cells != NULL;
}

BOOL SetConsoleScreenBufferSize(HANDLE hConsoleOutput, COORD dwSize)
{
	if (dwSize.X <= consoleWindow.Right - consoleWindow.Left || dwSize.Y <= consoleWindow.Bottom - consoleWindow.Top)
	{
		errno = ERROR_INVALID_PARAMETER;
		return FALSE;
	}
	pthread_mutex_lock(&lock);
	WCHAR *resized = malloc(dwSize.X * dwSize.Y * sizeof *cells);
	for (int y = 0; y < dwSize.Y; y++)
		for (int x = 0; x < dwSize.X; x++)
			resized[y * dwSize.X + x] = x < size.X && y < size.Y ? cells[y * size.X + x] : ' ';
	free(cells);
	cells = resized;
	size = dwSize;
	if (cursor.X >= size.X)
		cursor.X = size.X - 1;
	if (cursor.Y >= size.Y)
		cursor.Y = size.Y - 1;
	pthread_mutex_unlock(&lock);
	return TRUE;
}

BOOL SetConsoleCursorPosition(HANDLE hConsoleOutput, COORD dwCursorPosition)
{
	if (dwCursorPosition.X < 0 || dwCursorPosition.X >= size.X || dwCursorPosition.Y < 0 || dwCursorPosition.Y >= size.Y)
	{
		errno = ERROR_INVALID_PARAMETER;
		return FALSE;
	}
	pthread_mutex_lock(&lock);
	cursor = dwCursorPosition;
	pthread_mutex_unlock(&lock);
	return TRUE;
}

BOOL WriteConsoleW(HANDLE hConsoleOutput, const WCHAR *lpBuffer, int nNumberOfCharsToWrite, int *lpNumberOfCharsWritten, void *lpReserved)
{
	pthread_mutex_lock(&lock);
	for (int i = 0; i < nNumberOfCharsToWrite; i++)
		put(lpBuffer[i]);
	*lpNumberOfCharsWritten = nNumberOfCharsToWrite;
	pthread_mutex_unlock(&lock);
	return TRUE;
}

BOOL WriteConsoleInputW(HANDLE hConsoleInput, const INPUT_RECORD *lpBuffer, int nLength, int *lpNumberOfEventsWritten)
{
	pthread_mutex_lock(&lock);
	for (int i = 0; i < nLength; i++)
		for (int r = 0; lpBuffer[i].EventType == KEY_EVENT && lpBuffer[i].bKeyDown && r < lpBuffer[i].wRepeatCount; r++)
			key(lpBuffer[i].UnicodeChar ? lpBuffer[i].UnicodeChar : lpBuffer[i].wVirtualKeyCode);
	*lpNumberOfEventsWritten = nLength;
	pthread_mutex_unlock(&lock);
	return TRUE;
}

/*	runs lpCommandLine through /bin/sh, with this library's folder first in its PATH */
BOOL CreateProcessW(const WCHAR *lpApplicationName, const WCHAR *lpCommandLine, void *lpProcessAttributes, void *lpThreadAttributes, BOOL bInheritHandles, uint32_t dwCreationFlags, void *lpEnvironment, const WCHAR *lpCurrentDirectory, void *lpStartupInfo, PROCESS_INFORMATION *lpProcessInformation)
{
	char command[4096], path[4096], *env[1024], *argv[] = { "sh", "-c", command, NULL };
	int i, n = 0, in[2], out[2];
	for (i = 0; lpCommandLine[i] && i < (int)sizeof command - 1; i++)
		command[i] = lpCommandLine[i];
	command[i] = 0;
	Dl_info self;
	dladdr((void *)CreateProcessW, &self);
	snprintf(path, sizeof path, "PATH=%.*s:%s", (int)(strrchr(self.dli_fname, '/') - self.dli_fname), self.dli_fname, getenv("PATH"));
	for (char **e = environ; *e && n < 1022; e++)
		if (strncmp(*e, "PATH=", 5))
			env[n++] = *e;
	env[n++] = path;
	env[n] = NULL;

	if (pipe2(in, O_CLOEXEC) || pipe2(out, O_CLOEXEC))
		return FALSE;
	posix_spawn_file_actions_t actions;
	posix_spawn_file_actions_init(&actions);
	posix_spawn_file_actions_adddup2(&actions, in[0], 0);
	posix_spawn_file_actions_adddup2(&actions, out[1], 1);
	posix_spawn_file_actions_adddup2(&actions, out[1], 2);
	pid_t pid;
	int error = posix_spawn(&pid, "/bin/sh", &actions, NULL, argv, env);
	posix_spawn_file_actions_destroy(&actions);
	close(in[0]);
	close(out[1]);
	if (error)
	{
		close(in[1]);
		close(out[0]);
		errno = error;
		return FALSE;
	}
	pthread_mutex_lock(&lock);
	input = in[1];
	pthread_mutex_unlock(&lock);
	pthread_t thread;
	pthread_create(&thread, NULL, reader, (void *)(intptr_t)out[0]);
	pthread_detach(thread);
	pthread_create(&thread, NULL, reaper, (void *)(intptr_t)pid);
	pthread_detach(thread);
	*lpProcessInformation = (PROCESS_INFORMATION){ (HANDLE)(intptr_t)pid, (HANDLE)(intptr_t)pid, pid, pid };
	return TRUE;
}
