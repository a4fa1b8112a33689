using System;
using System.Reflection;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using Microsoft.Win32;

// Performs self-registration of CommandBar on install.
namespace CommandBar
{
	[System.ComponentModel.RunInstallerAttribute(true)]
	public class Installer : System.Configuration.Install.Installer
	{
		public override void Uninstall (System.Collections.IDictionary savedState)
		{
			base.Uninstall (savedState);
			RegistrationServices r = new RegistrationServices ();
			r.UnregisterAssembly (CommandBarAssembly);
			InvalidateExplorerBarsList ();
		}

		// For some reason, when running under the .NET Compact Framework 
		// AssemblyInstaller.EnsureCorrectRunTimeForAssembly will call a dummy
		// Main method in the assembly we are installing.
		public static void Main()
		{
		}

		private Assembly CommandBarAssembly
		{
			get {
				// The full strong name must match this assembly's version and key, or Load throws
				// and registration fails.
				return AppDomain.CurrentDomain.Load("CommandBar, Version=1.1.0.0, Culture=neutral, PublicKeyToken=f62fe54d9a592d72, Custom=null");
			}
		}

		/// <summary>
		/// Registering only after commit means a rolled-back install leaves no COM registration
		/// behind.
		/// </summary>
		protected override void OnCommitted (System.Collections.IDictionary savedState)
		{
			base.OnCommitted (savedState);
			RegistrationServices r = new RegistrationServices ();
			r.RegisterAssembly (CommandBarAssembly, AssemblyRegistrationFlags.None);
			InvalidateExplorerBarsList ();
		}

		protected void InvalidateExplorerBarsList ()
		{
			// Invalidate the original list of explorer bars to ensure
			// CommandBar will appear.
			try {
				string explorerBarInvalidateKeyName = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Discardable\PostSetup\Component Categories";
				// A missing key yields null here; the exception that follows is swallowed and
				// skips any remaining deletion.
				RegistryKey p = Registry.CurrentUser.OpenSubKey (explorerBarInvalidateKeyName, true);
				RegistryKey k;
				k = p.OpenSubKey (@"{00021493-0000-0000-C000-000000000046}", true);
				// Passing false keeps a missing Enum subkey from throwing.
				k.DeleteSubKey ("Enum", false);
				k = p.OpenSubKey (@"{00021494-0000-0000-C000-000000000046}", true);
				k.DeleteSubKey ("Enum", false);
			} catch (System.Exception) {
			}
		}
	}
}
