using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace taltarex.Downloader.UI.Views
{
	/// <summary>
	/// Логика взаимодействия для SearchResultView.xaml
	/// </summary>
	public partial class SearchResultView
	{
		#region Fields

		/// <summary>
		/// The view sets this to true near the bottom of the list, and the binding pushes it to the
		/// view model so it can load more results.
		/// </summary>
		public static readonly DependencyProperty IsNeedContinueSearchingProperty = DependencyProperty.Register(
			"IsNeedContinueSearching", typeof (bool), typeof (SearchResultView), new PropertyMetadata(false));

		#endregion

		#region Constructors

		public SearchResultView()
		{
			this.InitializeComponent();
			this.ScrollContainer.ScrollChanged += this.ScrollContainerScrollChanged;
		}

		#endregion

		#region Public Properties

		public bool IsNeedContinueSearching
		{
			get { return (bool) this.GetValue(IsNeedContinueSearchingProperty); }
			set { this.SetValue(IsNeedContinueSearchingProperty, value); }
		}

		#endregion

		#region Overrides

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == DataContextProperty)
			{
				//when view model is provided (selected) - just bind
				Binding binding = new Binding("IsNeedContinueSearching") {Source = this.DataContext, Mode = BindingMode.OneWayToSource};
				this.SetBinding(IsNeedContinueSearchingProperty, binding);
				//plus scroll to top
				this.ScrollContainer.ScrollToTop();
			}
		}

		#endregion

		#region Event Handling

		private void ScrollContainerScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			//detect the scroll bar to down
			var sv = sender as ScrollViewer;
			// This is the distance left below the viewport. E.g. ScrollableHeight 1000 and offset
			// 960 give 40, which is under 50, so loading continues.
			double heightBelowViewport = sv.ScrollableHeight - sv.VerticalOffset;
			if (sv != null && heightBelowViewport < 50)
				this.SetCurrentValue(IsNeedContinueSearchingProperty, true);
			else
				this.SetCurrentValue(IsNeedContinueSearchingProperty, false);
		}

		//dunno why but this happens
		//it passes event straight to redirect further
		//without that buggin' horizontal scroll up in code... tried, but doesn't work
		private void UserControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// The original event is swallowed and a copy is raised on ScrollContainer. This way
			// the outer ScrollViewer scrolls instead of the ListBox's own scrolling.
			e.Handled = true;
			var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
			eventArg.RoutedEvent = MouseWheelEvent;
			eventArg.Source = sender;
			this.ScrollContainer.RaiseEvent(eventArg);
		}

		#endregion
	}
}
