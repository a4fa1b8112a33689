/*
 * Gives managed code the constants, structures and kernel32/user32 entry points for driving a
 * console and its window: standard handles, screen buffer and font queries, injected key input,
 * Ctrl handlers and process creation, plus window placement, parenting, focus, messages and
 * system-menu access. Each structure uses sequential layout, so the marshaller lays out its fields
 * in declaration order to match the native layout. The class holds no state.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ZCommon
{
	//	the kernel32.dll and user32.dll declarations ConsoleCtrl needs
	public class Win32
	{
		/// <summary>
		/// Standard device numbers for GetStdHandle; the negative values select the console input
		/// and the active screen buffer.
		/// </summary>
		public const int STD_INPUT_HANDLE = -10;
		public const int STD_OUTPUT_HANDLE = -11;
		public const int WM_KEYDOWN = 0x0100;
		public const int WM_SYSCOMMAND = 0x0112;
		public const int VK_ESCAPE = 0x1B;
		public const int SW_SHOWMINIMIZED = 2;
		/// <summary>
		/// With RemoveMenu or GetMenuString, this flag makes the position argument a zero-based
		/// item index rather than a command ID.
		/// </summary>
		public const int MF_BYPOSITION = 0x0400;
		/// <summary>
		/// OR-ed together, the three SWP flags (0x0013) make SetWindowPos change only the z-order,
		/// for example raising a window to HWND_TOPMOST without resizing, moving or activating it.
		/// </summary>
		public const int SWP_NOSIZE = 0x0001;
		public const int SWP_NOMOVE = 0x0002;
		public const int SWP_NOACTIVATE = 0x0010;
		public const short KEY_EVENT = 0x0001;
		public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
		public static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

		public enum ConsoleEvents
		{
			CTRL_C_EVENT = 0,
			CTRL_BREAK_EVENT = 1,
		}

		/// <summary>
		/// A handler returns true when it has dealt with the event; the delegate must stay
		/// referenced while it is registered, or the garbage collector may free it while the
		/// console still calls it.
		/// </summary>
		public delegate bool ConsoleHandlerRoutine(ConsoleEvents eventId);

		[StructLayout(LayoutKind.Sequential)]
		public struct COORD
		{
			public short X;
			public short Y;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SMALL_RECT
		{
			public short Left, Top, Right, Bottom;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int left, top, right, bottom;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CONSOLE_SCREEN_BUFFER_INFO
		{
			public COORD dwSize;
			public COORD dwCursorPosition;
			public short wAttributes;
			/// <summary>
			/// The edges of srWindow are inclusive, so the visible width is Right - Left + 1; for
			/// example, columns 0 to 79 give 80.
			/// </summary>
			public SMALL_RECT srWindow;
			public COORD dwMaximumWindowSize;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CONSOLE_FONT_INFO
		{
			public int nFont;
			public COORD dwFontSize;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct WINDOWINFO
		{
			/// <summary>
			/// GetWindowInfo expects cbSize to hold the size of this structure before the call.
			/// </summary>
			public int cbSize;
			public RECT rcWindow;
			public RECT rcClient;
			public int dwStyle, dwExStyle, dwWindowStatus;
			public int cxWindowBorders, cyWindowBorders;
			public short atomWindowType, wCreatorVersion;
		}

		/// <summary>
		/// Declared as a class so that it is passed by reference, as the native pointer parameter
		/// expects.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class STARTUPINFO
		{
			/// <summary>
			/// Set at construction to the structure's marshalled size, which CreateProcessW
			/// requires in cb.
			/// </summary>
			public int cb = Marshal.SizeOf(typeof(STARTUPINFO));
			public IntPtr lpReserved, lpDesktop, lpTitle;
			public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
			public short wShowWindow, cbReserved2;
			public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class PROCESS_INFORMATION
		{
			public IntPtr hProcess, hThread;
			public int dwProcessId, dwThreadId;
		}

		//	an INPUT_RECORD holding a KEY_EVENT_RECORD
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
		public class KEY_INPUT_RECORD
		{
			/// <summary>
			/// Defaults to a key event; with default marshalling, the 2-byte EventType is padded to
			/// 4 bytes before the 4-byte BOOL bKeyDown, so the record takes 20 bytes like
			/// INPUT_RECORD, and CharSet.Unicode makes UnicodeChar a 2-byte WCHAR.
			/// </summary>
			public short EventType = KEY_EVENT;
			public bool bKeyDown;
			public short wRepeatCount, wVirtualKeyCode, wVirtualScanCode;
			public char UnicodeChar;
			public int dwControlKeyState;
		}

		[DllImport("kernel32.dll")]
		public static extern IntPtr GetStdHandle(int nStdHandle);
		[DllImport("kernel32.dll")]
		public static extern bool GetConsoleScreenBufferInfo(IntPtr hConsoleOutput, out CONSOLE_SCREEN_BUFFER_INFO lpConsoleScreenBufferInfo);
		[DllImport("kernel32.dll")]
		public static extern bool SetConsoleScreenBufferSize(IntPtr hConsoleOutput, COORD dwSize);
		[DllImport("kernel32.dll")]
		public static extern bool GetCurrentConsoleFont(IntPtr hConsoleOutput, bool bMaximumWindow, out CONSOLE_FONT_INFO lpConsoleCurrentFont);
		[DllImport("kernel32.dll")]
		public static extern bool SetConsoleCtrlHandler(ConsoleHandlerRoutine HandlerRoutine, bool Add);
		[DllImport("kernel32.dll")]
		public static extern bool AllocConsole();
		[DllImport("kernel32.dll")]
		public static extern bool FreeConsole();
		[DllImport("kernel32.dll")]
		public static extern IntPtr GetConsoleWindow();
		[DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
		public static extern bool CreateProcessW(string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, [In] STARTUPINFO lpStartupInfo, [In, Out] PROCESS_INFORMATION lpProcessInformation);
		/// <summary>
		/// CharSet.Unicode binds the W entry point; lpBuffer is a single record, so nLength must be
		/// 1.
		/// </summary>
		[DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
		public static extern bool WriteConsoleInput(IntPtr hConsoleInput, [In] KEY_INPUT_RECORD lpBuffer, int nLength, out int lpNumberOfEventsWritten);
		[DllImport("kernel32.dll")]
		public static extern bool SetConsoleCursorPosition(IntPtr hConsoleOutput, COORD dwCursorPosition);
		[DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
		public static extern bool WriteConsole(IntPtr hConsoleOutput, string lpBuffer, int nNumberOfCharsToWrite, out int lpNumberOfCharsWritten, IntPtr lpReserved);

		[DllImport("user32.dll")]
		public static extern bool IsWindow(IntPtr hWnd);
		[DllImport("user32.dll")]
		public static extern bool GetWindowInfo(IntPtr hwnd, out WINDOWINFO pwi);
		[DllImport("user32.dll")]
		public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
		[DllImport("user32.dll")]
		public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
		[DllImport("user32.dll")]
		public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);
		[DllImport("user32.dll")]
		public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags);
		[DllImport("user32.dll")]
		public static extern IntPtr GetFocus();
		[DllImport("user32.dll")]
		public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
		[DllImport("user32.dll")]
		public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
		[DllImport("user32.dll")]
		public static extern bool RemoveMenu(IntPtr hMenu, int uPosition, int uFlags);
		[DllImport("user32.dll")]
		public static extern int GetMenuItemCount(IntPtr hMenu);
		[DllImport("user32.dll")]
		public static extern int GetMenuItemID(IntPtr hMenu, int nPos);
		[DllImport("user32.dll")]
		public static extern IntPtr GetSubMenu(IntPtr hMenu, int nPos);
		/// <summary>
		/// Fills lpString with at most cchMax characters including the terminator, and returns the
		/// count copied without it.
		/// </summary>
		[DllImport("user32.dll", CharSet=CharSet.Unicode)]
		public static extern int GetMenuString(IntPtr hMenu, int uIDItem, StringBuilder lpString, int cchMax, int flags);
	}
}
