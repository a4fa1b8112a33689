/*	Stand-in: the Windows types, constants and kernel32.dll functions that kernel32.c and user32.c
	share, with Windows' own names and layouts. */
#include <stdint.h>

typedef int BOOL;
typedef void *HANDLE, *HWND;
typedef uint16_t WCHAR;
typedef struct { short X, Y; } COORD;
typedef struct { short Left, Top, Right, Bottom; } SMALL_RECT;
typedef struct { COORD dwSize, dwCursorPosition; uint16_t wAttributes; SMALL_RECT srWindow; COORD dwMaximumWindowSize; } CONSOLE_SCREEN_BUFFER_INFO;
typedef struct { uint32_t nFont; COORD dwFontSize; } CONSOLE_FONT_INFO;
typedef struct { uint16_t EventType; BOOL bKeyDown; uint16_t wRepeatCount, wVirtualKeyCode, wVirtualScanCode; WCHAR UnicodeChar; uint32_t dwControlKeyState; } INPUT_RECORD;

#define TRUE 1
#define FALSE 0
#define KEY_EVENT 1
#define STD_INPUT_HANDLE -10
#define STD_OUTPUT_HANDLE -11

HANDLE GetStdHandle(int nStdHandle);
HWND GetConsoleWindow(void);
BOOL GetConsoleScreenBufferInfo(HANDLE hConsoleOutput, CONSOLE_SCREEN_BUFFER_INFO *lpConsoleScreenBufferInfo);
BOOL GetCurrentConsoleFont(HANDLE hConsoleOutput, BOOL bMaximumWindow, CONSOLE_FONT_INFO *lpConsoleCurrentFont);
BOOL WriteConsoleInputW(HANDLE hConsoleInput, const INPUT_RECORD *lpBuffer, int nLength, int *lpNumberOfEventsWritten);

/*	the cells of the screen buffer that the console window shows: user32's MoveWindow sets them */
extern SMALL_RECT consoleWindow;
