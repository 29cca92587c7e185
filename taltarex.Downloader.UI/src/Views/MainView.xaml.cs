/*
 * Applies the window style resource and opens the settings window next to the settings button,
 * bound to the current view model's SettingsViewModel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using pelriren.CustomControls;

namespace taltarex.Downloader.UI.Views
{
	/// <summary>
	/// Логика взаимодействия для MainView.xaml
	/// </summary>
	public partial class MainView : NonRectWindow
	{
		#region Constructors

		public MainView()
		{
			this.InitializeComponent();

			this.Style = (Style) this.TryFindResource("pelrirenWindowStyle");
		}

		#endregion

		#region Event Handling

		private void OptionsButtonClick(object sender, EventArgs e)
		{
			var settingsView = new SettingsView();
			var binding = new System.Windows.Data.Binding("SettingsViewModel") { Source = this.DataContext };
			settingsView.SetBinding(DataContextProperty, binding);
			settingsView.Owner = this;

			const double magicXShift = 68;
			const int magicYShift = 27;
			// Offsets are relative to the settings button. With a 300-wide settings window, x is
			// -232, so the window's right edge lands 68 units right of the button's left edge and
			// 27 below its top.
			double x = -settingsView.Width + magicXShift;
			int y = magicYShift;

			//positioning
			Point locationPoint = this.SettingsButton.PointToScreen(new Point(x, y));
			settingsView.Top = locationPoint.Y;
			settingsView.Left = locationPoint.X;

			settingsView.Show();
		}
		#endregion
	}
}
