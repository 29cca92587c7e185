using System.Windows;

namespace pelriren.CustomControls
{
	/// <summary>
	/// The window that the program's views derive from. Its shape and look come from the style
	/// each view takes (MainView and SettingsView look theirs up by key); without one it is a
	/// plain window.
	/// </summary>
	public class NonRectWindow : Window
	{
	}
}
