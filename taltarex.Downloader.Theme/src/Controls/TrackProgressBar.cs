using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace taltarex.Downloader.Theme.Controls
{
	/// <summary>
	/// A track's playback progress that also seeks: pressing the mouse on it runs SeekBeginCommand,
	/// releasing runs SeekEndCommand with the released point as a percentage of the bar's width
	/// (e.g. 50 px along a 200 px bar gives 25).
	/// </summary>
	public class TrackProgressBar : ProgressBar
	{
		#region Public Static Fields

		public static readonly DependencyProperty SeekBeginCommandProperty = DependencyProperty.Register("SeekBeginCommand", typeof(ICommand), typeof(TrackProgressBar));
		public static readonly DependencyProperty SeekEndCommandProperty = DependencyProperty.Register("SeekEndCommand", typeof(ICommand), typeof(TrackProgressBar));

		#endregion

		#region Public Properties

		public ICommand SeekBeginCommand
		{
			get
			{
				return (ICommand)GetValue(SeekBeginCommandProperty);
			}
			set
			{
				SetValue(SeekBeginCommandProperty, value);
			}
		}

		public ICommand SeekEndCommand
		{
			get
			{
				return (ICommand)GetValue(SeekEndCommandProperty);
			}
			set
			{
				SetValue(SeekEndCommandProperty, value);
			}
		}

		#endregion

		#region Protected Methods

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			// The capture brings the release here even when it happens off the bar.
			CaptureMouse();
			if (SeekBeginCommand != null)
				SeekBeginCommand.Execute(null);
			e.Handled = true;
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			if (!IsMouseCaptured)
				return;

			ReleaseMouseCapture();
			double position = e.GetPosition(this).X / ActualWidth * 100.0;
			if (SeekEndCommand != null)
				SeekEndCommand.Execute(position);
			e.Handled = true;
		}

		#endregion
	}
}
