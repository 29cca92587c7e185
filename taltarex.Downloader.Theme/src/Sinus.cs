/*
 * Draws a repeating wave as a WPF shape, made of cubic Bezier curves that fill the current render
 * area. Four dependency properties (Amplitude, Frequency, Phase, BezierFactor) re-render the shape
 * whenever they change. Each render calls GetSinusGeometry, which reads those values and
 * RenderSize. It then builds an open StreamGeometry one period at a time, starting at the bottom
 * of the wave.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace taltarex.Downloader.Theme.Tools
{
	public class Sinus : Shape
	{
		#region Public Static Fields

		/// <summary>
		/// Amplitude is used as a fraction of the shape's height; Phase is measured in whole
		/// periods.
		/// </summary>
		public static readonly DependencyProperty AmplitudeProperty;
		public static readonly DependencyProperty FrequencyProperty;
		public static readonly DependencyProperty PhaseProperty;
		public static readonly DependencyProperty BezierFactorProperty;

		#endregion

		#region Constructors

		/// <summary>
		/// AffectsRender on each property makes any change re-render the shape, so the geometry is
		/// rebuilt from the new values.
		/// </summary>
		static Sinus()
		{
            AmplitudeProperty = DependencyProperty.Register("Amplitude", typeof(double), typeof(Sinus), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
            FrequencyProperty = DependencyProperty.Register("Frequency", typeof(double), typeof(Sinus),new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
            PhaseProperty = DependencyProperty.Register("Phase", typeof(double), typeof(Sinus), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
            BezierFactorProperty = DependencyProperty.Register("BezierFactor", typeof(double), typeof(Sinus), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        }

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets a value that represents the Geometry of the shape to draw
		/// </summary>
		protected override Geometry DefiningGeometry
		{
			get
			{
				// A new geometry is built on every read, from the current property values and
				// RenderSize.
				return GetSinusGeometry();
			}
		}

		public double Amplitude
		{
			get
			{
				return (double)GetValue(AmplitudeProperty);
			}
			set
			{
				SetValue(AmplitudeProperty, value);
			}
		}

		public double Frequency
		{
			get
			{
				return (double)GetValue(FrequencyProperty);
			}
			set
			{
				SetValue(FrequencyProperty, value);
			}
		}

		public double BezierFactor
		{
			get
			{
				return (double)GetValue(BezierFactorProperty);
			}
			set
			{
				SetValue(BezierFactorProperty, value);
			}
		}

		public double Phase
		{
			get
			{
				return (double)GetValue(PhaseProperty);
			}
			set
			{
				SetValue(PhaseProperty, value);
			}
		}

		#endregion

		#region Protected Methods


		protected override Size MeasureOverride(Size constraint)
		{
			return base.MeasureOverride(constraint);
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			base.ArrangeOverride(finalSize);

			// The shape takes all the size it is given, and the geometry stretches to that
			// RenderSize.
			return finalSize;
		}

		#endregion

		#region Private Methods

		/// <summary> The draw function. </summary>
		private Geometry GetSinusGeometry()
		{
			double amp = Amplitude;
			double freq = Frequency;
			double w = Phase;
			double bezFactor = BezierFactor;

			double height = Math.Max(0, RenderSize.Height);
			// Below one pixel of height, or with no frequency, an empty geometry is returned and
			// nothing is drawn.
			if (height < 1 || freq == 0) return new StreamGeometry();
			double width = Math.Max(0, RenderSize.Width);

			// The period in pixels comes from the height, not the width: height 100 with Frequency
			// 2 gives a 50-pixel period and 12.5-pixel quarters.
			double fullFreq = (height / freq);
			double halfFreq = fullFreq / 2;
			double quartFreq = fullFreq / 4;
			// BezierFactor sets how far the control points reach sideways, as a share of a quarter
			// period; 0 puts each one at its curve's start or end x.
			double quartBez = quartFreq * bezFactor;


			// One extra period covers the part shifted left by the phase. Width 200 with a
			// 50-pixel period gives 5 periods.
			int iterations = (int)Math.Ceiling((width) / (fullFreq)) + 1;

			//sin(x)
			//amp * sin(x + phaseShift)
			//0.4 * sin(x + 10)
			//so when you want to move it left to right you want to add to the phase and when you want to increase it's vertical height increase the amplitude...

			//simple function to add phase shift :
			double startX = -w * fullFreq;

			//let's calculate our y offsets...
			double yAmp = amp * height;
			// Y grows downward, so with height 100 and amplitude 0.4 the top of the wave is at 30,
			// the middle at 50 and the bottom at 70.
			double yOffsetUp = (height - yAmp) / 2;
			double yMid = height / 2;
			double yOffsetDown = (height + yAmp) / 2;

			// The control points sit at the same y as the top and bottom points, so the wave is
			// flat at its peaks.
			double ctrlAmpUp = yOffsetUp;
			double ctrlAmpDown = yOffsetDown;

			var figure = new StreamGeometry();
		
			using (StreamGeometryContext geometryContext = figure.Open())
			{
				var sx = startX;
				// The figure is neither filled nor closed, so only the stroke of the wave is
				// drawn.
				geometryContext.BeginFigure(new Point(sx, yOffsetDown), false, false);

				for (int i = 0; i < iterations; i++)
				{
					//Point1, Point2, Point3, IsStroked, IsSmoothJoin
					var p1 = new Point(sx, yOffsetDown);
					var p2 = new Point(sx + quartBez, ctrlAmpDown);
					var p3 = new Point(sx + quartFreq, yMid);

					// The first control point is the current point, so each segment leaves its
					// start along the line to the second control point.
					geometryContext.BezierTo(p1, p2, p3, true, true);

					p1 = new Point(sx + quartFreq, yMid);
					var cx = sx + halfFreq;
					p2 = new Point(cx - quartBez, ctrlAmpUp);
					p3 = new Point(cx, yOffsetUp);

					geometryContext.BezierTo(p1, p2, p3, true, true);


					p1 = new Point(cx, yOffsetUp);
					p2 = new Point(cx + quartBez, ctrlAmpUp);
					cx += quartFreq;
					p3 = new Point(cx, yMid);

					geometryContext.BezierTo(p1, p2, p3, true, true);

					p1 = new Point(cx, yMid);
					cx = sx + fullFreq;
					p2 = new Point(cx - quartBez, ctrlAmpDown);
					p3 = new Point(cx, yOffsetDown);

					geometryContext.BezierTo(p1, p2, p3, true, true);


					// The next period starts where this one ended at the bottom, one full period
					// to the right.
					sx = cx;
				}
			}


			return figure;
		}

        #endregion
    }
}
