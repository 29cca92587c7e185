using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace taltarex.Downloader.Theme.Controls
{
	/// <summary>
	/// The album's download button. A click runs Command (the download) while nothing downloads,
	/// PauseCommand while the album downloads and ResumeCommand once it is paused; a paused album
	/// still counts as downloading, so IsPaused is asked first.
	/// </summary>
	public class DownloadAlbumButton : Button
	{
		#region Public Static Fields

		public static readonly DependencyProperty IsDownloadingProperty = DependencyProperty.Register("IsDownloading", typeof(bool), typeof(DownloadAlbumButton));
		public static readonly DependencyProperty IsPausedProperty = DependencyProperty.Register("IsPaused", typeof(bool), typeof(DownloadAlbumButton));
		public static readonly DependencyProperty PauseCommandProperty = DependencyProperty.Register("PauseCommand", typeof(ICommand), typeof(DownloadAlbumButton));
		public static readonly DependencyProperty ResumeCommandProperty = DependencyProperty.Register("ResumeCommand", typeof(ICommand), typeof(DownloadAlbumButton));

		#endregion

		#region Public Properties

		public bool IsDownloading
		{
			get
			{
				return (bool)GetValue(IsDownloadingProperty);
			}
			set
			{
				SetValue(IsDownloadingProperty, value);
			}
		}

		public bool IsPaused
		{
			get
			{
				return (bool)GetValue(IsPausedProperty);
			}
			set
			{
				SetValue(IsPausedProperty, value);
			}
		}

		public ICommand PauseCommand
		{
			get
			{
				return (ICommand)GetValue(PauseCommandProperty);
			}
			set
			{
				SetValue(PauseCommandProperty, value);
			}
		}

		public ICommand ResumeCommand
		{
			get
			{
				return (ICommand)GetValue(ResumeCommandProperty);
			}
			set
			{
				SetValue(ResumeCommandProperty, value);
			}
		}

		#endregion

		#region Protected Methods

		protected override void OnClick()
		{
			ICommand command = IsPaused ? ResumeCommand : IsDownloading ? PauseCommand : null;
			if (command == null)
			{
				base.OnClick();
				return;
			}

			command.Execute(null);
		}

		#endregion
	}
}
