using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace taltarex.Downloader.Theme.Controls
{
	/// <summary>
	/// The player's volume, from 0 to 100, set by dragging or by the view's mouse wheel handler.
	/// Volume and the slider's Value are kept the same.
	/// </summary>
	public class VolumeControl : Slider
	{
		#region Public Static Fields

		public static readonly DependencyProperty VolumeProperty = DependencyProperty.Register("Volume", typeof(double), typeof(VolumeControl),
			new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		#endregion

		#region Constructors

		public VolumeControl()
		{
			Maximum = 100;
			SetBinding(ValueProperty, new Binding("Volume") { Source = this, Mode = BindingMode.TwoWay });
		}

		#endregion

		#region Public Properties

		public double Volume
		{
			get
			{
				return (double)GetValue(VolumeProperty);
			}
			set
			{
				SetValue(VolumeProperty, value);
			}
		}

		#endregion
	}
}
