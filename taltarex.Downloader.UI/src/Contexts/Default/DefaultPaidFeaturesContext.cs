/*
 * Holds the license checker, built from fixed key and IV byte arrays and the global context, and
 * opens the modal purchase dialog for the album download feature.
 */
using taltarex.Downloader.UI.Licensing;
using taltarex.Downloader.UI.ViewModels;
using taltarex.Downloader.UI.Views;
using System.Windows;

namespace taltarex.Downloader.UI.Contexts.Default
{
    public class DefaultPaidFeaturesContext : IPaidFeaturesContext
    {
        /// <summary>
        /// The key and IV arrays are passed to LicenseChecker as they are; the key is 32 bytes long
        /// and the IV 16 bytes.
        /// </summary>
        private static readonly byte[] AppKey =
        {
            0x00, 0x00, 0x00, 0x00, 
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 
            0x00, 0x00, 0x00, 0x00
        };
        private static readonly byte[] AppIv =
        {
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00
        };

        private readonly IApplicationContext _applicationContext;

        public DefaultPaidFeaturesContext(IApplicationContext applicationContext)
        {
            _applicationContext = applicationContext;
            InitializeContext();
        }

        public LicenseChecker LicenseChecker { get; private set; }

        private void InitializeContext()
        {
            // GlobalContext is read here during construction, so the application context must have
            // set its global context before this context is created.
            LicenseChecker = new LicenseChecker(AppKey, AppIv, _applicationContext.GlobalContext);
        }

        public void BuyAlbumDownloadFeature()
        {
            var viewModel = new BuyAlbumDownloadFeatureViewModel(_applicationContext);
            // Setting Owner to the main window keeps the dialog over it, and ShowDialog blocks
            // until the user closes it.
            var view = new BuyAlbumDownloadView
            {
                Owner = Application.Current.MainWindow,
                DataContext = viewModel,
            };
            view.ShowDialog();
        }
    }
}
