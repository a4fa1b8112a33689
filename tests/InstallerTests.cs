/*
 * Checks that the installer's InvalidateExplorerBarsList, reached through a subclass, deletes just
 * the Enum subkey under each of two category keys in HKEY_CURRENT_USER, and raises no error when
 * those keys are absent.
 */
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	public class InstallerTests
	{
		class ExplorerBars : CommandBar.Installer
		{
			public void Invalidate() { InvalidateExplorerBarsList(); }
		}

		const string Categories = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Discardable\PostSetup\Component Categories";
		static readonly string[] Bars = { @"\{00021493-0000-0000-C000-000000000046}", @"\{00021494-0000-0000-C000-000000000046}" };

		//	installing and uninstalling end in this: Explorer rebuilds both bar lists, and a missing list is no error
		[Fact]
		public void InvalidatingDeletesTheEnumKeyOfBothBarCategories()
		{
			// Deleting with throwOnMissingSubKey false clears any earlier state, so the first call
			// runs against missing keys.
			Registry.CurrentUser.DeleteSubKeyTree(Categories, false);
			new ExplorerBars().Invalidate();
			foreach (string bar in Bars)
			{
				Registry.CurrentUser.CreateSubKey(Categories + bar + @"\Enum").Close();
				Registry.CurrentUser.CreateSubKey(Categories + bar + @"\Implementing").Close();
			}

			new ExplorerBars().Invalidate();

			foreach (string bar in Bars)
			{
				Assert.Null(Registry.CurrentUser.OpenSubKey(Categories + bar + @"\Enum"));
				// The sibling Implementing key surviving shows that only Enum is removed.
				Assert.NotNull(Registry.CurrentUser.OpenSubKey(Categories + bar + @"\Implementing"));
			}
		}
	}
}
