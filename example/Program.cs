using System;
using System.Windows.Forms;
using ZCommon;

//	hosts a ConsoleCtrl in a form and types each command-line argument into its console as a command
namespace Example
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Form form = new Form();
			form.Text = "ConsoleCtrl";
			ConsoleCtrl console = new ConsoleCtrl();
			console.Dock = DockStyle.Fill;
			form.Controls.Add(console);
			// Reading form.Handle creates the form's window, so the watcher gets a live handle to
			// subclass.
			console.MainWindowHandle = form.Handle;
			console.ContextMenu = ConsoleCtrl.SystemMenu;
			//	the console's exit closes the form, unless closing the form ended it
			ConsoleCtrl.ConsoleExited += delegate
			{
				// Process.Exited fires on a thread-pool thread, so the close is marshalled to the
				// form's thread.
				if (form.IsHandleCreated)
					form.BeginInvoke(new MethodInvoker(form.Close));
			};
			form.Shown += delegate
			{
				foreach (string command in args)
					ConsoleCtrl.Output(command, true, true);
			};
			Application.Run(form);
		}
	}
}
