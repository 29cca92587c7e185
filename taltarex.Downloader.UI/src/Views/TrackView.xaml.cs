/*
 * Code-behind for a WPF user control whose constructor only loads the markup-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using taltarex.Downloader.PluginCommons;
using taltarex.Downloader.Theme;
using taltarex.Downloader.YoutubeContentSearcher;
using taltarex.Tools;
using System.Collections.Concurrent;

namespace taltarex.Downloader.UI.Views
{
    public partial class TrackView : UserControl
    {
        public TrackView()
        {
            // Creates and connects the markup's elements, so it must run before any named element
            // is used.
            InitializeComponent();
        }
    }
}
