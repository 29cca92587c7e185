using System.Windows.Controls;

namespace taltarex.Downloader.UI.Views
{
	/// <summary>
	/// Логика взаимодействия для DownloadsView.xaml
	/// </summary>
	public partial class DownloadsView : UserControl
	{
		/// <summary>
		/// Only loads the XAML. The view has no code-behind logic.
		/// </summary>
		public DownloadsView()
		{
			this.InitializeComponent();
		}
	}
}
