using System.Windows.Controls;
using System.Windows.Input;

namespace taltarex.Downloader.UI.Views
{
	/// <summary>
	/// Логика взаимодействия для PlaybackView.xaml
	/// </summary>
	public partial class PlaybackView : UserControl
	{
		#region Fields

		/// <summary>
		/// Volume percent per wheel notch. One notch (delta 120) moves 50 to 56, and two notches
		/// move it 12.
		/// </summary>
		private const double MouseWheelSensitiveCoefficient = 6.0;

		#endregion

		#region Constructors

		public PlaybackView()
		{
			this.InitializeComponent();
		}

		#endregion


		#region Event handling

		//regulate the volume with mouse wheel
		private void VolumeOnMouseWheel(object sender, MouseWheelEventArgs eventArgs)
		{
			//how much percents to add or to remove
			//step is 1 (120 is the delta for 1 wheel notch)
			//also it is much easier to regulate it if we use some coefficient and get more than 1%
			if (this.volumeButton.Volume <= 100.0 && this.volumeButton.Volume >= 0.0)
			{
				// Delta comes in multiples of 120 per notch and is negative when scrolling down,
				// which lowers the volume.
				double newVolume = this.volumeButton.Volume + ((eventArgs.Delta/120.0)*MouseWheelSensitiveCoefficient);

				//check overflows
				if (newVolume > 100.0)
					newVolume = 100;
				if (newVolume < 0.0)
					newVolume = 0.0;
				//sets the new volume
				this.volumeButton.Volume = newVolume;
			}
		}

		#endregion
	}
}
