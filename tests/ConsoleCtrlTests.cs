/*
 * Drives a ConsoleCtrl the way a user would: commands are typed through ConsoleCtrl.Output, and
 * their effects are read back from files the interpreter writes into the test's temporary folder,
 * or from the console buffer through Win32. The constructor shows the form before setting
 * MainWindowHandle. Until pumps messages while polling, so the form keeps handling them during
 * every wait.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ZCommon;

namespace Tests
{
	//	each test hosts a ConsoleCtrl in a shown form as a program does, on the stand-ins in stubs/;
	//	the controls of a process share one console, so these tests run one at a time
	public class ConsoleCtrlTests : IDisposable
	{
		[DllImport("user32.dll")]
		static extern bool SetForegroundWindow(IntPtr hWnd);

		readonly Form form = new Form();
		readonly ConsoleCtrl ctrl;

		public ConsoleCtrlTests()
		{
			//	the interpreter starts in a folder of the test's own
			Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName);
			ctrl = new ConsoleCtrl();
			ctrl.Dock = DockStyle.Fill;
			form.ClientSize = new Size(400, 300);
			form.Controls.Add(ctrl);
			form.Show();
			ctrl.MainWindowHandle = form.Handle;
		}

		public void Dispose()
		{
			form.Dispose();
			// Disposing the form is expected to end the console within Until's wait, and the
			// folder is deleted only after that.
			Assert.True(Until(() => !ConsoleCtrl.ConsoleRunning));
			Directory.Delete(Directory.GetCurrentDirectory(), true);
		}

		//	pumps messages until done holds, for five seconds at most
		static bool Until(Func<bool> done)
		{
			// 500 passes of 10 ms give the five seconds, plus the time DoEvents takes; done is
			// checked once more after the loop, so a condition met during the last sleep still
			// counts.
			for (int i = 0; i < 500 && !done(); i++)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			return done();
		}

		//	what the interpreter wrote into the file, once it has written a line
		static string Written(string file)
		{
			// Waiting for a trailing newline keeps a half-written file from being read; if the
			// file never appears the result is null, which fails the caller's Assert.Equal.
			Until(() => File.Exists(file) && File.ReadAllText(file).EndsWith("\n"));
			return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
		}

		//	types a command that writes word into the file named so, and returns what it wrote
		static string Echo(string word)
		{
			// The word is both the text and the file name, so it must be a valid file name; the
			// last true runs the line, where EscKeyDiscardsTheTypedLine passes false to leave it
			// typed.
			ConsoleCtrl.Output("echo " + word + " > " + word, true, true);
			return Written(word);
		}

		//	waits till the interpreter has run a command and shown its prompt
		static void Idle()
		{
			Assert.Equal("idle", Echo("idle"));
			Thread.Sleep(300);
		}

		static Win32.CONSOLE_SCREEN_BUFFER_INFO BufferInfo()
		{
			Win32.CONSOLE_SCREEN_BUFFER_INFO info;
			Assert.True(Win32.GetConsoleScreenBufferInfo(Win32.GetStdHandle(Win32.STD_OUTPUT_HANDLE), out info));
			return info;
		}

		[Fact]
		public void ShownControlOwnsTheConsoleSizedToIt()
		{
			Win32.CONSOLE_FONT_INFO font;
			Win32.GetCurrentConsoleFont(Win32.GetStdHandle(Win32.STD_OUTPUT_HANDLE), false, out font);
			Win32.SMALL_RECT window = BufferInfo().srWindow;

			Assert.True(ConsoleCtrl.ConsoleRunning);
			Assert.Same(ctrl, ConsoleCtrl.ConsoleOwner);
			// The console's columns times the font width must fit the client width and fall short
			// of it by at most three columns; for example, with 8-pixel glyphs and a 400-pixel
			// client, 47 to 50 columns pass.
			Assert.InRange(ctrl.ClientSize.Width - (window.Right - window.Left + 1) * font.dwFontSize.X, 0, 3 * font.dwFontSize.X);
			Assert.InRange(ctrl.ClientSize.Height - (window.Bottom - window.Top + 1) * font.dwFontSize.Y, 0, 3 * font.dwFontSize.Y);
		}

		[Fact]
		public void OutputTypesACommandAndRunsIt()
		{
			Idle();
			Win32.COORD prompt = BufferInfo().dwCursorPosition;

			ConsoleCtrl.Output("sleep 1; echo typed > typed", true, true);

			// Read at once, while sleep 1 still runs: the shown line has moved the cursor to
			// column 0 of the row below the prompt.
			Assert.Equal(new Win32.COORD { X = 0, Y = (short)(prompt.Y + 1) }, BufferInfo().dwCursorPosition);
			Assert.Equal("typed", Written("typed"));
		}

		[Fact]
		public void HiddenOutputRunsTheCommandAndRestoresTheCursor()
		{
			Idle();
			Win32.COORD prompt = BufferInfo().dwCursorPosition;

			ConsoleCtrl.Output("sleep 1; echo hidden > hidden", false, true);

			Assert.Equal(prompt, BufferInfo().dwCursorPosition);
			Assert.Equal("hidden", Written("hidden"));
		}

		[Fact]
		public void EscKeyDiscardsTheTypedLine()
		{
			// Typed without running; if Esc kept it, the next command would be appended to this
			// unfinished redirection and kept would not be written.
			ConsoleCtrl.Output("echo discarded > ", true, false);
			ConsoleCtrl.SendEscKey();
			Assert.Equal("kept", Echo("kept"));
		}

		[Fact]
		public void SystemMenuClonesTheConsolesMenu()
		{
			IntPtr native = Win32.GetSystemMenu(ConsoleCtrl.ConsoleWindowHandle, false);
			ctrl.ContextMenu = ConsoleCtrl.SystemMenu;
			Menu.MenuItemCollection items = ctrl.ContextMenu.MenuItems;

			Assert.Equal(new[] { "-", "Edit", "Defaults", "Properties" }, items.Cast<MenuItem>().Select(item => item.Text));
			Assert.Equal(6, items[1].MenuItems.Count);
			// Tag carries the native command ID, matched by position: the last of the six Edit
			// items, and the fourth top-level item.
			Assert.Equal(Win32.GetMenuItemID(Win32.GetSubMenu(native, 1), 5), items[1].MenuItems[5].Tag);
			Assert.Equal(Win32.GetMenuItemID(native, 3), items[3].Tag);
			items[2].PerformClick();
		}

		[Fact]
		public void ScreenBufferWidthIsSetResizedAndGrownToTheControl()
		{
			ConsoleCtrl.ScreenBufferSize = 100;
			Assert.Equal(100, ConsoleCtrl.ScreenBufferSize);
			// Resizing adds the delta to the current width: 100 + 10 = 110, then 110 - 20 = 90.
			ConsoleCtrl.ResizeConsoleScreenBuffer(10);
			Assert.Equal(110, ConsoleCtrl.ScreenBufferSize);
			ConsoleCtrl.ResizeConsoleScreenBuffer(-20);
			Assert.Equal(90, ConsoleCtrl.ScreenBufferSize);

			// Widening by 800 pixels makes the fitting width exceed 90 columns, and the buffer is
			// expected to grow to it; the bound is short.MaxValue because console sizes are
			// shorts.
			form.Width += 800;

			Assert.InRange(ctrl.FittingScreenBufferSize, 91, short.MaxValue);
			Assert.Equal(ctrl.FittingScreenBufferSize, ConsoleCtrl.ScreenBufferSize);
		}

		//	a narrowing the console refuses is retried one column smaller, and a width under the window's becomes the window's
		[Fact]
		public void ScreenBufferNarrowerThanTheWindow()
		{
			Win32.SMALL_RECT window = BufferInfo().srWindow;
			short width = ConsoleCtrl.ScreenBufferSize;

			// For example, at 120 columns the request for 0 ends at 119.
			ConsoleCtrl.ResizeConsoleScreenBuffer((short)-width);
			Assert.Equal(width - 1, ConsoleCtrl.ScreenBufferSize);

			ConsoleCtrl.ScreenBufferSize = 1;
			Assert.Equal(window.Right - window.Left + 1, ConsoleCtrl.ScreenBufferSize);
		}

		[Fact]
		public void FocusFollowsTheConsoleAndBumpsTheBorder()
		{
			int got = 0, lost = 0;
			EventHandler onGot = delegate { got++; }, onLost = delegate { lost++; };
			ConsoleCtrl.ConsoleGotFocus += onGot;
			ConsoleCtrl.ConsoleLostFocus += onLost;

			SetForegroundWindow(ConsoleCtrl.ConsoleWindowHandle);
			bool focused = ConsoleCtrl.ConsoleFocused;
			Color bumped = Border();
			SetForegroundWindow(form.Handle);
			bool unfocused = !ConsoleCtrl.ConsoleFocused;
			Color etched = Border();
			// Handlers on the static events are removed before asserting, so a failure cannot
			// leave them counting in later tests.
			ConsoleCtrl.ConsoleGotFocus -= onGot;
			ConsoleCtrl.ConsoleLostFocus -= onLost;

			Assert.True(focused && unfocused);
			Assert.Equal(1, got);
			Assert.Equal(1, lost);
			// The border's outer corner is expected to be lighter while the console has focus than
			// after focus returns to the form.
			Assert.True(bumped.GetBrightness() > etched.GetBrightness(), bumped + " is not lighter than " + etched);
		}

		//	the outer top left pixel of the border drawn around the console
		Color Border()
		{
			using (Bitmap bitmap = new Bitmap(ctrl.Width, ctrl.Height))
			{
				ctrl.DrawToBitmap(bitmap, ctrl.ClientRectangle);
				return bitmap.GetPixel(0, 0);
			}
		}

		[Fact]
		public void ExitEndsTheConsole()
		{
			bool exited = false;
			EventHandler onExited = delegate { exited = true; };
			ConsoleCtrl.ConsoleExited += onExited;
			ConsoleCtrl.Output("exit", true, true);
			bool raised = Until(() => exited);
			ConsoleCtrl.ConsoleExited -= onExited;

			Assert.True(raised);
			Assert.False(ConsoleCtrl.ConsoleRunning);
		}

		[Fact]
		public void ConsoleIsSharedHandedOnAndClosedWithTheLastControl()
		{
			// A variable set here is read back through the second control, showing that both
			// controls drive one interpreter.
			ConsoleCtrl.Output("shared=yes", true, true);
			using (Form other = new Form())
			{
				ConsoleCtrl second = new ConsoleCtrl();
				other.Controls.Add(second);
				other.Show();
				Assert.Same(second, ConsoleCtrl.ConsoleOwner);
				ConsoleCtrl.Output("echo $shared > shared", true, true);
				Assert.Equal("yes", Written("shared"));
				// A control that was never shown and is then disposed leaves both the ownership
				// and the owner's visibility alone.
				new ConsoleCtrl().Dispose();
				Assert.Same(second, ConsoleCtrl.ConsoleOwner);
				Assert.True(second.Visible);

				ConsoleCtrl.ConsoleOwner = ctrl;
				Assert.False(second.Visible);
				// Disposing the owner's form hands the console to the remaining control, which
				// keeps it running.
				form.Dispose();
				Assert.Same(second, ConsoleCtrl.ConsoleOwner);
				Assert.True(ConsoleCtrl.ConsoleRunning);
			}
			Assert.Null(ConsoleCtrl.ConsoleOwner);
			Assert.True(Until(() => !ConsoleCtrl.ConsoleRunning));
			Assert.Equal(IntPtr.Zero, Win32.GetConsoleWindow());
		}
	}
}
