using System.Windows;

namespace taltarex.Downloader.UI.Views
{
   /// <summary>
   /// Interaction logic for BuyAlbumDownloadView.xaml
   /// </summary>
   public partial class BuyAlbumDownloadView
   {
      public BuyAlbumDownloadView()
      {
         InitializeComponent();
      }

      #region Event Handlers

      private void OnAcceptClick(object sender, RoutedEventArgs e)
      {
         // The key is stored by the command; the album download goes on once the dialog closes.
         Close();
      }

      #endregion
   }
}
