using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections;
using System.Text;

namespace ZCommon
{
	//	A System.Windows.Forms.UserControl containing an console above a control panel.
	public partial class ConsoleCtrl : UserControl
	{
		private Panel clippingPanel;

		//	the client window's handle, ie. the window to show in ConsoleCtrl's server area.
		private IntPtr mainWindowHandle;
		/// <summary>
		/// Setting this also makes the watcher subclass that window; focus is tracked only after it
		/// is set.
		/// </summary>
		public IntPtr MainWindowHandle { get { return mainWindowHandle; } set { Debug.Assert(Win32.IsWindow(value)); mainWindowHandle = value; foregroundWatcher.Start(mainWindowHandle); } }

		//	our event listener for managing ConsoleFocused.
		private ForegroundWatcher foregroundWatcher = new ForegroundWatcher();

		//	constructor
		public ConsoleCtrl()
		{
			//	control style settings
			this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			this.SetStyle(ControlStyles.UserPaint, true);
			this.SetStyle(ControlStyles.Selectable, true);
			this.SetStyle(ControlStyles.ContainerControl, true);
			//	instantiate clipping panel and create its layout
			clippingPanel = new Panel();
			clippingPanel.Parent = this;
			Rectangle clippingPanelRect = ClientRectangle;
			// The panel is inset by the margin on each side: a 400 by 300 client with a 4-px
			// margin gives a panel at (4, 4), sized 392 by 292.
			clippingPanelRect.Inflate(-consoleMargin.Width, -consoleMargin.Width);
			clippingPanel.Bounds = clippingPanelRect;

			//	events
			this.SizeChanged += new EventHandler(ControlSizeChanged);
			this.Move += new EventHandler(ControlSizeChanged);
			this.LocationChanged += new EventHandler(ControlSizeChanged);
			this.Resize += new EventHandler(ControlSizeChanged);

			//	opening console
			lock (syncRoot)
			{
				consoleControls.Add(this);
				if (consoleControls.Count == 1)
					OpenConsole();
			}

			// Every instance hears owner changes, so non-owners hide themselves and the owner
			// takes the console window.
			ConsoleOwnerChanged += new EventHandler(ConsoleOwner_Changed);
			foregroundWatcher.ConsoleLostFocus += new EventHandler(ConsoleFocused_Changed);
			foregroundWatcher.ConsoleGotFocus += new EventHandler(ConsoleFocused_Changed);
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			lock (syncRoot)
			{
				//	unregister control
				consoleControls.Remove(this);
				// The last control to go closes the console; otherwise ownership passes to the
				// first remaining control so the console stays shown.
				if (consoleControls.Count == 0)
				{
					//	close console
					ConsoleOwner = null;
					CloseConsole();
				}
				else if (ConsoleOwner == this)
				{
					//	set first control as console owner
					ConsoleOwner = (ConsoleCtrl)consoleControls[0];
				}
			}
		}

		public static IntPtr ConsoleWindowHandle
		{
			get { return consoleWindowHandle; }
		}

		private void ConsoleOwner_Changed(object sender, EventArgs ea)
		{
			// Only the owner is shown; it makes the console window a child of its clipping panel.
			if (ConsoleOwner != this)
				this.Hide();
			else
				Win32.SetParent(ConsoleWindowHandle, clippingPanel.Handle);
		}

		//	this event is automatically raised if the console looses focus
		static event EventHandler ConsoleLostFocusEvent;
		public static event EventHandler ConsoleLostFocus { add { ConsoleLostFocusEvent += value; } remove { ConsoleLostFocusEvent -= value; } }

		//	this event is automatically raised if the console gets focus.
		static event EventHandler ConsoleGotFocusEvent;
		public static event EventHandler ConsoleGotFocus { add { ConsoleGotFocusEvent += value; } remove { ConsoleGotFocusEvent -= value; } }

		//	true, if the console has focus
		public static bool ConsoleFocused
		{
			get { return ConsoleOwner != null && ConsoleOwner.foregroundWatcher.ConsoleFocused; }
		}

		private void ConsoleFocused_Changed(object sender, EventArgs ea)
		{
			if (ConsoleOwner == this)
				//	repaint for focus change
				this.Invalidate();

			// Raised with this control as sender; ConsoleFocused reads the owner's watcher, not
			// this control's.
			if (ConsoleFocused && ConsoleGotFocusEvent != null)
				ConsoleGotFocusEvent(this, ea);

			if (!ConsoleFocused && ConsoleLostFocusEvent != null)
				ConsoleLostFocusEvent(this, ea);
		}

		static Process consoleProcess = null;
		static ArrayList consoleControls = new ArrayList();

		//	sets screen buffer size, correcting it if necessary
		static void SetScreenBufferSize(short size)
		{
			//	get StdHandle and ConsoleScreenBufferInfo
			IntPtr hConsoleOutput = Win32.GetStdHandle(Win32.STD_OUTPUT_HANDLE);
			Win32.CONSOLE_SCREEN_BUFFER_INFO	bufferInfo;
			Win32.GetConsoleScreenBufferInfo(hConsoleOutput, out bufferInfo);
			Win32.COORD bufferSize = bufferInfo.dwSize;

			//	if smaller than window width, use width
			short minWidth = (short)(bufferInfo.srWindow.Right - bufferInfo.srWindow.Left + 1);
			// A buffer narrower than the window is refused, so smaller widths become the window
			// width: Left 0 and Right 79 give 80, and a request for 50 becomes 80.
			bufferSize.X = size>minWidth ? size : minWidth;
			// An unchanged width skips the call.
			if (ScreenBufferSize == bufferSize.X)
				return;

			//	set new size
			Win32.SetConsoleScreenBufferSize(hConsoleOutput, bufferSize);
		}

		public static short ScreenBufferSize
		{
			get
			{
				//	get StdHandle and ConsoleScreenBufferInfo
				IntPtr hConsoleOutput = Win32.GetStdHandle(Win32.STD_OUTPUT_HANDLE);
				Win32.CONSOLE_SCREEN_BUFFER_INFO	bufferInfo;
				Win32.GetConsoleScreenBufferInfo(hConsoleOutput, out bufferInfo);

				// Width in character columns.
				return bufferInfo.dwSize.X;
			}
			
			set
			{
				SetScreenBufferSize(value);
				if (ConsoleOwner != null)
				{
					ConsoleOwner.ResizeConsole();
					ConsoleOwner.Invalidate();
				}
			}
		}

		private bool screenBufferAutoGrow = true;
		public bool ScreenBufferAutoGrow
		{
			get { return screenBufferAutoGrow; }
			// Raising SizeChanged reruns ControlSizeChanged, so turning growth on takes effect
			// without a resize.
			set { screenBufferAutoGrow = value; OnSizeChanged(EventArgs.Empty); }
		}

		private static Size ConsoleVisibleNonClientSize
		{
			//	the size of the visible piece of console window's non client area
			get 
			{
				//	get window info
				Win32.WINDOWINFO windowInfo;
				// This is the non-client width plus the client's left offset: a 300-wide window
				// with a 280-wide client at offset 10 gives 20 + 10 = 30.
				Win32.GetWindowInfo(ConsoleWindowHandle, out windowInfo);

				//	determine location of client area origin relative to window rect
				Size diff = new Size(windowInfo.rcClient.left-windowInfo.rcWindow.left, windowInfo.rcClient.top-windowInfo.rcWindow.top);

				//	create Rectangle from Win32.RECT structure
				Rectangle windowRect = Rectangle.FromLTRB(windowInfo.rcWindow.left, windowInfo.rcWindow.top, windowInfo.rcWindow.right, windowInfo.rcWindow.bottom);
				Rectangle clientRect = Rectangle.FromLTRB(windowInfo.rcClient.left, windowInfo.rcClient.top, windowInfo.rcClient.right, windowInfo.rcClient.bottom);
				//	return the size of the non client area
				return windowRect.Size - clientRect.Size + diff;
			}
		}

		/// <summary>
		/// Columns that fit the control, minus one: a 400-px area less 30 px non-client leaves 370
		/// px; at 8 px per column that is 46, minus one gives 45.
		/// </summary>
		public short FittingScreenBufferSize
		{
			//	the screen buffer size that's needed to fit console's actual width
			get { return (short)((ConsoleAreaSize.Width - ConsoleVisibleNonClientSize.Width) / FontSize.Width - 1); }
		}

		//	the event handler for the Exited event
		static event EventHandler ConsoleExitedEvent;
		public static event EventHandler ConsoleExited { add { ConsoleExitedEvent += value; } remove { ConsoleExitedEvent -= value; } }

		/// <summary>
		/// Output, SystemMenu, ConsoleOwner and control registration all serialize on this one
		/// object.
		/// </summary>
		static readonly object syncRoot = typeof(ConsoleCtrl);

		private static ContextMenu systemMenu;
		private static Size fontSize;
		//	the console's font size, cached till a system menu command may change it
		private static Size FontSize
		{
			get
			{
				// An empty size means the font was never read or SystemMenuItem_OnClick dropped
				// it, so it is queried again.
				if (fontSize.IsEmpty)
				{
					Win32.CONSOLE_FONT_INFO fontInfo;
					Win32.GetCurrentConsoleFont(Win32.GetStdHandle(Win32.STD_OUTPUT_HANDLE), false, out fontInfo);
					fontSize = new Size(fontInfo.dwFontSize.X, fontInfo.dwFontSize.Y);
				}
				return fontSize;
			}
		}

		//	returns a ' klon ' of the console's system menu
		public static ContextMenu SystemMenu
		{
			get
			{
				lock(syncRoot)
				{
					// Built once, so later changes to the native menu are not mirrored.
					if (systemMenu == null)
					{
						systemMenu = new ContextMenu();

						IntPtr hSysMenu = Win32.GetSystemMenu(ConsoleWindowHandle, false);
						BuildMenu(hSysMenu, systemMenu);
					}
					return systemMenu;
				}
			}
		}

		//	clones the native menu hMenu into menu, sending the commands of its items to the console
		private static void BuildMenu(IntPtr hMenu, Menu menu)
		{
			// One 256-char buffer serves every item; longer names are cut off.
			StringBuilder text = new StringBuilder(256);
			int count = Win32.GetMenuItemCount(hMenu);
			for (int i = 0; i < count; i++)
			{
				IntPtr hSubMenu = Win32.GetSubMenu(hMenu, i);
				// An item with no text, as a separator has, becomes "-"; submenus are copied
				// recursively, and leaves carry their command id.
				if (Win32.GetMenuString(hMenu, i, text, text.Capacity, Win32.MF_BYPOSITION) == 0)
					menu.MenuItems.Add("-");
				else if (hSubMenu != IntPtr.Zero)
					BuildMenu(hSubMenu, menu.MenuItems.Add(text.ToString()));
				else
					menu.MenuItems.Add(new TagMenuItem(text.ToString(), Win32.GetMenuItemID(hMenu, i), new EventHandler(SystemMenuItem_OnClick)));
			}
		}

		//	sends Esc key to console
		public static void SendEscKey()
		{
			//	send ESC key via windows message (don't know why this works...)
			Win32.SendMessage(ConsoleWindowHandle, Win32.WM_KEYDOWN, Win32.VK_ESCAPE, 1);
		}

		public static void Output(string text, bool showText, bool execute)
		{
			// Neither shown nor run would do nothing.
			Debug.Assert(showText || execute);

			// The lock keeps two callers' characters from interleaving in the input queue.
			lock (syncRoot)
			{
				//	remember cursor position if we don't want to output text visibly
				Win32.COORD consoleCursorPos = new Win32.COORD();
				// Hidden text still echoes while typed; it is blanked from here afterwards.
				if (!showText)
					consoleCursorPos = RememberPosition();

				//	sending chars
				foreach (char c in text)
					OutputChar(c);
				// '\r' acts as Enter, so the shell runs the line; without it the text stays in the
				// input line.
				if (execute)
					OutputChar('\r');

				if (!showText)
					RestorePosition(consoleCursorPos, true);
			}
		}

		//	resizes console screen buffer by specified delta
		public static void ResizeConsoleScreenBuffer(short delta)
		{
			IntPtr hConsoleOutput = Win32.GetStdHandle(Win32.STD_OUTPUT_HANDLE);
			Win32.CONSOLE_SCREEN_BUFFER_INFO	bufferInfo;
			Win32.GetConsoleScreenBufferInfo(hConsoleOutput, out bufferInfo);
			Win32.COORD bufferSize = bufferInfo.dwSize;
			bufferSize.X += delta;
			//	as this is no final resize operation, we don't mind the failing of it
			if (!Win32.SetConsoleScreenBufferSize(hConsoleOutput, bufferSize) && delta<0)
			{
				//	shrink operations fail if console size exceeds screen buffer size.
				//	in that case we retry it with slightly smaller delta
				bufferSize.X += (short)(-delta-1);
				// The retry lands one column below the old width: width 110 with delta −20 tries
				// 90, then 90 + 19 = 109.
				Win32.SetConsoleScreenBufferSize(hConsoleOutput, bufferSize);
			}

			if (ConsoleOwner != null)
			{
				ConsoleOwner.ResizeConsole();
				ConsoleOwner.Invalidate();
			}
		}

		// returns true if the console is running
		public static bool ConsoleRunning { get { return consoleRunning; } }
		static bool consoleRunning = false;

		/// <summary>
		/// Returning true for Ctrl+C and Ctrl+Break keeps this process alive when they reach the
		/// shared console; other events pass on to the next handler.
		/// </summary>
		static bool MyHandlerRoutine(Win32.ConsoleEvents eventId)
		{
			switch (eventId)
			{
				//	events we can handle by, eg. minimizing the app
				case Win32.ConsoleEvents.CTRL_C_EVENT:
				case Win32.ConsoleEvents.CTRL_BREAK_EVENT:
					return true;

				//	other events are handled by default
				default:
					return false;
			}
		}

		/// <summary>
		/// Kept in a static field so the collector never frees a delegate the console still calls.
		/// </summary>
		static Win32.ConsoleHandlerRoutine MyHandlerRoutineDelegate = new Win32.ConsoleHandlerRoutine(MyHandlerRoutine);

		//	opens a new system console and launches a command shell in it
		public static void OpenConsole()
		{
			// Set before the shell starts; only the Exited handler clears it.
			consoleRunning = true;

			//	open system console
			Win32.AllocConsole();
			consoleWindowHandle = Win32.GetConsoleWindow();
			// Stays minimized until a control reparents it.
			Win32.ShowWindow(consoleWindowHandle, Win32.SW_SHOWMINIMIZED);
			Win32.SetConsoleCtrlHandler(MyHandlerRoutineDelegate, true);

			//	remove system menu items
			IntPtr hSysMenu = Win32.GetSystemMenu(ConsoleWindowHandle, false);
			// Each call removes whatever sits at position 0, so seven calls drop the first seven
			// items and leave the rest for SystemMenu.
			Win32.RemoveMenu(hSysMenu, 0, Win32.MF_BYPOSITION);
			Win32.RemoveMenu(hSysMenu, 0, Win32.MF_BYPOSITION);
			Win32.RemoveMenu(hSysMenu, 0, Win32.MF_BYPOSITION);
			Win32.RemoveMenu(hSysMenu, 0, Win32.MF_BYPOSITION);
			Win32.RemoveMenu(hSysMenu, 0, Win32.MF_BYPOSITION);
			Win32.RemoveMenu(hSysMenu, 0, Win32.MF_BYPOSITION);
			Win32.RemoveMenu(hSysMenu, 0, Win32.MF_BYPOSITION);

			//	launch cmd.exe
			Win32.STARTUPINFO startupInfo = new Win32.STARTUPINFO();
			Win32.PROCESS_INFORMATION processInfo = new Win32.PROCESS_INFORMATION();
			Win32.CreateProcessW(null, "cmd.exe", IntPtr.Zero, IntPtr.Zero, false, 0x00400400, IntPtr.Zero, null, startupInfo, processInfo);
			// Exited only fires with EnableRaisingEvents on; it is the only thing that clears
			// ConsoleRunning.
			consoleProcess = System.Diagnostics.Process.GetProcessById(processInfo.dwProcessId);
			consoleProcess.EnableRaisingEvents = true;
			consoleProcess.Exited += new EventHandler(consoleProcess_OnExited);
		}

		//	ends the command shell and closes the system console opened by OpenConsole
		public static void CloseConsole()
		{
			// After the first call, further calls do nothing.
			if (consoleProcess == null)
				return;
			if (!consoleProcess.HasExited)
				consoleProcess.Kill();
			consoleProcess = null;
			// Detaches this process from the console; ConsoleRunning clears only once the shell's
			// Exited event arrives.
			Win32.FreeConsole();
		}

		private static ConsoleCtrl consoleOwner;
		//	get or set the ConsoleCtrl control that currently owns the console
		public static ConsoleCtrl ConsoleOwner
		{ 
			get { return consoleOwner; }

			set 
			{
				lock (syncRoot)
				{
					// Handlers run inside the lock with a null sender, so each instance compares
					// ConsoleOwner with itself.
					consoleOwner = value;
					if (ConsoleOwnerChangedEvent != null)
						ConsoleOwnerChangedEvent(null, EventArgs.Empty);
				}
			}
		}

		static event EventHandler ConsoleOwnerChangedEvent;
		public static event EventHandler ConsoleOwnerChanged { add { ConsoleOwnerChangedEvent += value; } remove { ConsoleOwnerChangedEvent -= value; } }

		private static IntPtr consoleWindowHandle = IntPtr.Zero;

		//	resizes console according to ConsoleCtrl's size.
		//	helper for resize events
		private void ControlSizeChanged(object sender, EventArgs ea)
		{
			// Only the owner resizes the console.
			if (ConsoleOwner != this)
				return;

			// Auto-grow only widens the buffer; it never narrows it.
			if (ScreenBufferAutoGrow && FittingScreenBufferSize > ScreenBufferSize)
				SetScreenBufferSize(FittingScreenBufferSize);

			ResizeConsole();
			this.Invalidate();
		}

		private Size ConsoleAreaSize
        {
			get 
			{ 
				Rectangle r = ClientRectangle; 
				r.Inflate(-consoleMargin.Width, -consoleMargin.Height);
				return r.Size;
			}
		}

		private void ResizeConsole()
		{
			Win32.WINDOWINFO windowInfo;
			Win32.GetWindowInfo(ConsoleWindowHandle, out windowInfo);

			//	determine location of client area origin relative to window rect
			Size diff = new Size(windowInfo.rcClient.left-windowInfo.rcWindow.left, windowInfo.rcClient.top-windowInfo.rcWindow.top);

			//	floor measures to own font's width/height
			Size delta = ConsoleAreaSize - ConsoleVisibleNonClientSize;
			// Reads the field rather than FontSize, so flooring is skipped while the cache is
			// empty; with 8-px columns a 387-px width floors to 384.
			if (fontSize.Width != 0)
				delta.Width -= delta.Width%fontSize.Width;
			if (fontSize.Height != 0)
				delta.Height -= delta.Height%fontSize.Height;

			//	calculate console's new size
			Size consoleSize = delta + ConsoleVisibleNonClientSize + diff;

			//	resize window
			Win32.MoveWindow(ConsoleWindowHandle, -diff.Width, -diff.Height, consoleSize.Width, consoleSize.Height, true);

			//	adjust parking window size
			Win32.GetWindowInfo(ConsoleWindowHandle, out windowInfo);
			// The console window sits at −diff so its title bar and left border fall outside the
			// panel, and the panel's size trims the remaining borders.
			clippingPanel.Width = windowInfo.rcWindow.right-windowInfo.rcWindow.left-windowInfo.cxWindowBorders-diff.Width-2;
			clippingPanel.Height = windowInfo.rcWindow.bottom-windowInfo.rcWindow.top-windowInfo.cyWindowBorders-diff.Height-2;
		}

		//	the margins around the console
		private Size consoleMargin { get { return new Size(SystemInformation.Border3DSize.Width<<1, SystemInformation.Border3DSize.Height<<1); } }

		protected override void OnPaint(PaintEventArgs e)
		{
			//	draws 3d border around console window
			Rectangle rect = clippingPanel.ClientRectangle;
			// The panel rect is mapped into this control's coordinates, then grown by the margin
			// so the border surrounds the console.
			rect = RectangleToClient(clippingPanel.RectangleToScreen(rect));
			rect.Inflate(consoleMargin.Width, consoleMargin.Height);
			if (!ConsoleFocused)
				ControlPaint.DrawBorder3D(e.Graphics, rect, Border3DStyle.Etched, Border3DSide.All);
			else
				ControlPaint.DrawBorder3D(e.Graphics, rect, Border3DStyle.Bump, Border3DSide.All);
		}

		protected override void OnVisibleChanged(EventArgs ea)
		{
			base.OnVisibleChanged(ea);
			// Becoming visible takes the console, which hides the other controls.
			if (this.Visible)
			{
				ConsoleOwner = this;
				ResizeConsole();
			}
		}

		private static void SystemMenuItem_OnClick(object sender, EventArgs ea)
		{
			// Tag holds the boxed int id that BuildMenu stored.
			TagMenuItem mI = (TagMenuItem)sender;
			Win32.SendMessage(ConsoleWindowHandle, Win32.WM_SYSCOMMAND, (int)mI.Tag, 0);
			// A system command may change the cell size, so the cached font size is dropped.
			fontSize = Size.Empty;
		}

		private static void OutputChar(char c)
		{
			//	prepare input record
			IntPtr hndConsoleInput = Win32.GetStdHandle(Win32.STD_INPUT_HANDLE);
			int numEventsWritten;
			Win32.KEY_INPUT_RECORD input = new Win32.KEY_INPUT_RECORD();
			input.bKeyDown = true;
			input.wRepeatCount = 1;
			input.wVirtualKeyCode = 0;
			input.wVirtualScanCode = 0;
			input.UnicodeChar = c;
			input.dwControlKeyState = 0;

			//	write input record
			Win32.WriteConsoleInput(hndConsoleInput, input, 1, out numEventsWritten);
			// Each character goes in as a key press followed by its release.
			input.bKeyDown = false;
			Win32.WriteConsoleInput(hndConsoleInput, input, 1, out numEventsWritten);
		}

		private static Win32.COORD RememberPosition()
		{
			IntPtr hndConsoleOutput = Win32.GetStdHandle(Win32.STD_OUTPUT_HANDLE);
			Win32.CONSOLE_SCREEN_BUFFER_INFO	consoleBufferInfo;
			Win32.GetConsoleScreenBufferInfo(hndConsoleOutput, out consoleBufferInfo);
			return consoleBufferInfo.dwCursorPosition;
		}

		private static void RestorePosition(Win32.COORD pos, bool erase)
		{
			IntPtr hndConsoleOutput = Win32.GetStdHandle(Win32.STD_OUTPUT_HANDLE);
			Win32.CONSOLE_SCREEN_BUFFER_INFO	consoleBufferInfo;
			// Read before moving the cursor, so dwCursorPosition is where the typed text ended.
			Win32.GetConsoleScreenBufferInfo(hndConsoleOutput, out consoleBufferInfo);
			Win32.SetConsoleCursorPosition(hndConsoleOutput, pos);
			if (erase)
			{
				//	erase informational output
				int written;
				// Counts the cells between the saved and current cursor: with 80 columns, going
				// from (5,10) to (20,11) gives 80 × 1 + 20 − 5 = 95 spaces.
				int numCharsToFill = consoleBufferInfo.dwSize.X*(consoleBufferInfo.dwCursorPosition.Y-pos.Y)+consoleBufferInfo.dwCursorPosition.X-pos.X;
				Win32.WriteConsole(hndConsoleOutput, new string(' ', numCharsToFill), numCharsToFill, out written, IntPtr.Zero);
				Win32.SetConsoleCursorPosition(hndConsoleOutput, pos);
			}
		}

		private static void consoleProcess_OnExited(object sender, EventArgs ea)
		{
			// This runs on a thread-pool thread, so ConsoleExited handlers must marshal to their
			// own UI thread.
			consoleRunning = false;
			if (ConsoleExitedEvent != null)
				ConsoleExitedEvent(null, EventArgs.Empty);
		}

		// Called when your window's procedure receives messages.
		protected override void WndProc(ref Message m)
		{
			// Message 0x02 triggers Dispose, which unregisters the control and hands on or closes
			// the console; the Disposing check stops re-entry.
			if (m.Msg == 0x02 && !Disposing)
				Dispose(true);

			base.WndProc (ref m);
		}

		protected override void Select(bool directed, bool forward)
		{
			//	when selecting, reparent the console into the clipping panel
			base.Select(directed, forward);
			// Selecting the control also takes the console window back into its panel.
			Win32.SetParent(ConsoleWindowHandle, clippingPanel.Handle);
		}
	} // class

	//	implements a simple event listener for a window's focus events
	internal partial class ForegroundWatcher : NativeWindow
	{
		//	Windows message definitions we need
		private const int EVENT_SYSTEM_FOREGROUND = 0x0003;
		private const int WM_NCACTIVATE = 0x0086;

		//	should be true if *we* are the ForegroundWindow
		private bool isForeground = false;
		//	the winevent-hook's handle
		private IntPtr hook = IntPtr.Zero;
		//	the hook's delegate
		private WINEVENTPROC hookDelegate = null;
		//	if true, the console has focus
		private bool consoleFocused = false;

		[DllImport("user32.dll", EntryPoint="SetWinEventHook")]
		private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc, WINEVENTPROC winEventProc, int processId, int threadId, uint flags);
		[DllImport("user32.dll", EntryPoint="UnhookWinEvent")]
		private static extern bool UnhookWinEvent(IntPtr winEventHook);

		//	call this to initiate event watching on the specified window
		public void Start(IntPtr appWindowHandle)
		{
			// Any window watched before is released before the new one is subclassed.
			ReleaseHandle();
			AssignHandle(appWindowHandle);
		}

		//	constructor
		public ForegroundWatcher() { HookMe(); }
		//	destructor
		~ForegroundWatcher() { UnhookMe(); }

		public void HookMe() 
		{
			GC.KeepAlive(this);
			// The field keeps the delegate alive while the hook holds it.
			this.hookDelegate = new WINEVENTPROC(WinEventProc);
			// Hooks foreground changes for all processes and threads; flags 0 deliver callbacks
			// out of context on this thread, which needs a message loop.
			hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, hookDelegate, 0, 0, 0u);
		}

		//	removes the hook that HookMe set
		public void UnhookMe()
		{
			// A second call does nothing.
			if (hook != IntPtr.Zero)
				UnhookWinEvent(hook);
			hook = IntPtr.Zero;
		}


		//	true, if the console has focus
		public bool ConsoleFocused { get { return consoleFocused; } }

		//	intercept messages
		protected override void WndProc(ref Message m) 
		{
			// Forcing wParam makes the caption look active exactly when this window or the console
			// is foreground.
			if (m.Msg == WM_NCACTIVATE)
			{
				//	draw focused border if we ourselves have focus and draw inactive border if not
				m.WParam = (IntPtr)(isForeground ? 1 : 0);
			}

			//	let default handler handle message
			base.WndProc (ref m);
		}

		//	our winevent handler
		private delegate void WINEVENTPROC(IntPtr winEventHook, int eventId, IntPtr hwnd, int objectId, int childId, int eventThread, int eventTime);
		//	our winevent handler
		private void WinEventProc(IntPtr winEventHook, int eventId, IntPtr hwnd, int objectId, int childId, int eventThread, int eventTime)
		{	
			//	determine console focus
			if (ConsoleCtrl.ConsoleOwner != null && ConsoleCtrl.ConsoleOwner.MainWindowHandle == this.Handle)
			{
				// Only the watcher of the owner's main window tracks focus.
				bool wasFocused = consoleFocused;
				// The console counts as focused only when it is foreground and this thread has no
				// focused window.
				consoleFocused = hwnd==ConsoleCtrl.ConsoleWindowHandle && Win32.GetFocus() == IntPtr.Zero;
				// The main window keeps an active caption while the console is focused.
				isForeground = ConsoleFocused ? true : hwnd==this.Handle;
				//	after console detachment, ws_maximize'd windows are not drawn correctly, if focus changes from/to non client application. thus we repaint NC area explicitly on focus event
				Win32.SendMessage(this.Handle, WM_NCACTIVATE, 0, 0);

				//	raise ConsoleLostFocus's counterpart
				if (wasFocused != consoleFocused)
				{
					// Setting and then clearing topmost restores normal z-order without moving,
					// sizing or activating the window.
					if (consoleFocused)
					{
						//	ugly: if focus is returned to main window, windows places the main window above the taskbar
						Win32.SetWindowPos(this.Handle, Win32.HWND_TOPMOST, 0, 0, 0, 0, Win32.SWP_NOSIZE|Win32.SWP_NOMOVE|Win32.SWP_NOACTIVATE);
						Win32.SetWindowPos(this.Handle, Win32.HWND_NOTOPMOST, 0, 0, 0, 0, Win32.SWP_NOSIZE|Win32.SWP_NOMOVE|Win32.SWP_NOACTIVATE);

						//	raise ConsoleGotFocus event for program
						if (ConsoleGotFocusEvent != null)
							ConsoleGotFocusEvent(null, EventArgs.Empty);
					}
					else
					{
						//	raise ConsoleLostFocus event for program
						if (ConsoleLostFocusEvent != null)
							ConsoleLostFocusEvent(null, EventArgs.Empty);
					}
				}
			}
		}

		//	declare console focus events
		public event EventHandler ConsoleLostFocus { add { ConsoleLostFocusEvent += value; } remove { ConsoleLostFocusEvent -= value; } }
		/// <summary>
		/// Instance events, separate from ConsoleCtrl's static events of the same name.
		/// </summary>
		private event EventHandler ConsoleLostFocusEvent;
		public event EventHandler ConsoleGotFocus { add { ConsoleGotFocusEvent += value; } remove { ConsoleGotFocusEvent -= value; } }
		private event EventHandler ConsoleGotFocusEvent;
	} // class

	//	a MenuItem tagged with the system command it sends
	internal class TagMenuItem : MenuItem
	{
		/// <summary>
		/// Tag holds the system command id that SystemMenuItem_OnClick sends.
		/// </summary>
		public TagMenuItem(string text, int tag, EventHandler onClick) : base(text, onClick) { Tag = tag; }
	} // class
} // namespace
