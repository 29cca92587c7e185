/*
 * Settings popup that closes itself when it loses focus, unless the change-path button was just
 * clicked or it is already closing, and hands activation back to the main window as it goes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using pelriren.CustomControls;

namespace taltarex.Downloader.UI.Views
{
   /// <summary>
   /// Interaction logic for SettingsView.xaml
   /// </summary>
   public partial class SettingsView
   {
      #region Private

      /// <summary>
      /// Set once Closing starts, so that a later Deactivated does not call Close a second time.
      /// </summary>
      private bool _isClosing;

      #endregion

      #region Public Properties

      public bool HasDialogOpened { get; private set; }

      #endregion

      public SettingsView()
      {
         InitializeComponent();
         Style = TryFindResource("PopupWindowStyle") as Style;
         ShowInTaskbar = false;
         HasDialogOpened = false;
      }

      #region Event Handlers

      private void btnChangePath_Click(object sender, RoutedEventArgs e)
      {
         // Keeps the deactivation that follows this click from closing the popup; Activated clears
         // the flag when focus returns.
         HasDialogOpened = true;
      }

      private void NonRectWindow_Deactivated(object sender, EventArgs e)
      {
         if (!HasDialogOpened && !_isClosing)
         {
            Application.Current.MainWindow.Activate();
            Close();
         }
      }

      private void NonRectWindow_Activated(object sender, EventArgs e)
      {
         HasDialogOpened = false;
      }

      private void NonRectWindow_Closing(object sender, CancelEventArgs e)
      {
         _isClosing = true;
         Application.Current.MainWindow.Activate();
      }

      #endregion
   }
}
