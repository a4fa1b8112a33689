/*	Stand-in for the window manager of Windows' user32.dll, as far as the console's window needs it:
	nothing is drawn, a window is what these calls record of it. The console window has Windows'
	system menu, and SetForegroundWindow stands in for a user's click on a window. */
#include <string.h>
#include "win32.h"

#define WM_KEYDOWN 0x0100
#define MF_BYPOSITION 0x0400
#define EVENT_SYSTEM_FOREGROUND 3
#define BORDER 4	/* the console window's frame on each side */
#define CAPTION 20

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { uint32_t cbSize; RECT rcWindow, rcClient; uint32_t dwStyle, dwExStyle, dwWindowStatus, cxWindowBorders, cyWindowBorders; uint16_t atomWindowType, wCreatorVersion; } WINDOWINFO;
typedef void (*WINEVENTPROC)(HANDLE hWinEventHook, uint32_t event, HWND hwnd, int idObject, int idChild, uint32_t idEventThread, uint32_t dwmsEventTime);
typedef struct MENU { int count; struct { const char *text; int id; struct MENU *sub; } items[16]; } MENU;

static MENU edit = { 6, { { "Mark", 0xFFF2 }, { "Copy", 0xFFF0 }, { "Paste", 0xFFF1 }, { "Select All", 0xFFF5 }, { "Scroll", 0xFFF3 }, { "Find...", 0xFFF4 } } };
static const MENU systemMenu = { 11, { { "Restore", 0xF120 }, { "Move", 0xF010 }, { "Size", 0xF000 }, { "Minimize", 0xF020 }, { "Maximize", 0xF030 }, { NULL }, { "Close", 0xF060 }, { NULL }, { "Edit", -1, &edit }, { "Defaults", 0xFFF8 }, { "Properties", 0xFFF7 } } };

/*	the console window's state */
static MENU menu;
static HWND parent;
static int x, y, shown;

static HWND foreground;
static struct { uint32_t eventMin, eventMax; WINEVENTPROC proc; } hooks[64];

/*	true if hWnd is the console's window; a new console's window starts afresh */
static int console(HWND hWnd)
{
	static HWND known;
	if (!hWnd || hWnd != GetConsoleWindow())
		return FALSE;
	if (hWnd != known)
	{
		known = hWnd;
		menu = systemMenu;
		parent = NULL;
		x = y = 0;
		shown = TRUE;
	}
	return TRUE;
}

BOOL IsWindow(HWND hWnd)
{
	return console(hWnd) || (hWnd && hWnd == parent);
}

BOOL ShowWindow(HWND hWnd, int nCmdShow)
{
	int was = shown;
	if (!console(hWnd))
		return FALSE;
	shown = nCmdShow != 0;
	return was;
}

HWND SetParent(HWND hWndChild, HWND hWndNewParent)
{
	HWND was = parent;
	if (!console(hWndChild))
		return NULL;
	parent = hWndNewParent;
	return was;
}

/*	the window's size sets the cells it shows, as many as its client area holds and the buffer has */
BOOL MoveWindow(HWND hWnd, int X, int Y, int nWidth, int nHeight, BOOL bRepaint)
{
	CONSOLE_SCREEN_BUFFER_INFO info;
	CONSOLE_FONT_INFO font;
	if (!console(hWnd))
		return FALSE;
	x = X;
	y = Y;
	GetConsoleScreenBufferInfo(GetStdHandle(STD_OUTPUT_HANDLE), &info);
	GetCurrentConsoleFont(GetStdHandle(STD_OUTPUT_HANDLE), FALSE, &font);
	int columns = (nWidth - 2 * BORDER) / font.dwFontSize.X, rows = (nHeight - 2 * BORDER - CAPTION) / font.dwFontSize.Y;
	consoleWindow.Right = consoleWindow.Left + (columns < 1 ? 1 : columns < info.dwSize.X ? columns : info.dwSize.X) - 1;
	consoleWindow.Bottom = consoleWindow.Top + (rows < 1 ? 1 : rows < info.dwSize.Y ? rows : info.dwSize.Y) - 1;
	return TRUE;
}

BOOL GetWindowInfo(HWND hwnd, WINDOWINFO *pwi)
{
	CONSOLE_SCREEN_BUFFER_INFO info;
	CONSOLE_FONT_INFO font;
	if (!console(hwnd))
		return FALSE;
	GetConsoleScreenBufferInfo(GetStdHandle(STD_OUTPUT_HANDLE), &info);
	GetCurrentConsoleFont(GetStdHandle(STD_OUTPUT_HANDLE), FALSE, &font);
	int width = (info.srWindow.Right - info.srWindow.Left + 1) * font.dwFontSize.X + 2 * BORDER;
	int height = (info.srWindow.Bottom - info.srWindow.Top + 1) * font.dwFontSize.Y + 2 * BORDER + CAPTION;
	*pwi = (WINDOWINFO){ sizeof *pwi, { x, y, x + width, y + height }, { x + BORDER, y + BORDER + CAPTION, x + width - BORDER, y + height - BORDER } };
	pwi->cxWindowBorders = pwi->cyWindowBorders = BORDER;
	return TRUE;
}

BOOL SetWindowPos(HWND hWnd, HWND hWndInsertAfter, int X, int Y, int cx, int cy, uint32_t uFlags)
{
	return TRUE;
}

/*	no window of ours has the focus while the console is the foreground window */
HWND GetFocus(void)
{
	return foreground == GetConsoleWindow() ? NULL : foreground;
}

/*	the console window takes keys as its input and system commands without a dialog */
int SendMessageA(HWND hWnd, uint32_t Msg, int wParam, int lParam)
{
	if (console(hWnd) && Msg == WM_KEYDOWN)
	{
		INPUT_RECORD record = { KEY_EVENT, TRUE, 1, wParam };
		int written;
		WriteConsoleInputW(GetStdHandle(STD_INPUT_HANDLE), &record, 1, &written);
	}
	return 0;
}

HANDLE SetWinEventHook(uint32_t eventMin, uint32_t eventMax, void *hmodWinEventProc, WINEVENTPROC pfnWinEventProc, uint32_t idProcess, uint32_t idThread, uint32_t dwFlags)
{
	for (int i = 0; i < 64; i++)
		if (!hooks[i].proc)
		{
			hooks[i].eventMin = eventMin;
			hooks[i].eventMax = eventMax;
			hooks[i].proc = pfnWinEventProc;
			return &hooks[i];
		}
	return NULL;
}

BOOL UnhookWinEvent(HANDLE hWinEventHook)
{
	memset(hWinEventHook, 0, sizeof hooks[0]);
	return TRUE;
}

BOOL SetForegroundWindow(HWND hWnd)
{
	foreground = hWnd;
	for (int i = 0; i < 64; i++)
		if (hooks[i].proc && hooks[i].eventMin <= EVENT_SYSTEM_FOREGROUND && EVENT_SYSTEM_FOREGROUND <= hooks[i].eventMax)
			hooks[i].proc(&hooks[i], EVENT_SYSTEM_FOREGROUND, hWnd, 0, 0, 0, 0);
	return TRUE;
}

HANDLE GetSystemMenu(HWND hWnd, BOOL bRevert)
{
	return console(hWnd) ? &menu : NULL;
}

BOOL RemoveMenu(MENU *hMenu, int uPosition, int uFlags)
{
	if (!(uFlags & MF_BYPOSITION) || uPosition < 0 || uPosition >= hMenu->count)
		return FALSE;
	hMenu->count--;
	memmove(&hMenu->items[uPosition], &hMenu->items[uPosition + 1], (hMenu->count - uPosition) * sizeof hMenu->items[0]);
	return TRUE;
}

int GetMenuItemCount(MENU *hMenu)
{
	return hMenu->count;
}

int GetMenuItemID(MENU *hMenu, int nPos)
{
	return nPos < hMenu->count && !hMenu->items[nPos].sub ? hMenu->items[nPos].id : -1;
}

HANDLE GetSubMenu(MENU *hMenu, int nPos)
{
	return nPos < hMenu->count ? hMenu->items[nPos].sub : NULL;
}

int GetMenuStringW(MENU *hMenu, int uIDItem, WCHAR *lpString, int cchMax, int flags)
{
	const char *text = uIDItem < hMenu->count && (flags & MF_BYPOSITION) ? hMenu->items[uIDItem].text : NULL;
	int n = 0;
	for (; text && text[n] && n < cchMax - 1; n++)
		lpString[n] = text[n];
	if (cchMax > 0)
		lpString[n] = 0;
	return n;
}
