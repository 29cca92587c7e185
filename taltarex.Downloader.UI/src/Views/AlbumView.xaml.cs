/*
 * Code-behind for a WPF user control whose only logic is loading its XAML-defined layout when
 * constructed.
 */
using taltarex.Models;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.ContentSearch;
using taltarex.Downloader.UI.Views;
using NLog;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace taltarex.Downloader.UI.Views
{
    public partial class AlbumView : UserControl
    {
        public AlbumView()
        {
            // Builds the XAML-defined content; named elements stay unset until this runs.
            InitializeComponent();
        }
    }
}
