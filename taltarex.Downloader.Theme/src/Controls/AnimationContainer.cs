using System.Windows;
using System.Windows.Controls;

namespace taltarex.Downloader.Theme.Controls
{
	/// <summary>
	/// Shows a running wave while something loads (the search result view's "Loading"). Its
	/// default style in themes/generic.xaml draws a Sinus whose phase moves for as long as the
	/// control is shown; content, if any, lies over the wave.
	/// </summary>
	public class AnimationContainer : ContentControl
	{
		#region Constructors

		static AnimationContainer()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(AnimationContainer), new FrameworkPropertyMetadata(typeof(AnimationContainer)));
		}

		#endregion
	}
}
