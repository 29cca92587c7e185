using System.Windows.Controls;

namespace taltarex.Downloader.UI.Views
{
	/// <summary>
	/// Логика взаимодействия для SearchView.xaml
	/// </summary>
	public partial class SearchView : UserControl
	{
		#region Constructors

		/// <summary>
		/// Only loads the XAML. The view has no code-behind logic.
		/// </summary>
		public SearchView()
		{
			this.InitializeComponent();
		}

		#endregion
	}
}
