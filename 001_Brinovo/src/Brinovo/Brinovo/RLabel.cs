/*
 * Label with a bindable corner radius (default 5.0) and background colour (default Color.Default),
 * plus a TextSize value.
 */
using Xamarin.Forms;

namespace Brinovo
{
	public class RLabel : Label
	{
        public static readonly BindableProperty RadiusProperty =
			BindableProperty.Create("CurvedCornerRadius", typeof(double), typeof(RLabel), 5.0);

		public double CurvedCornerRadius
		{
			get { return (double)GetValue(RadiusProperty); }
			set { SetValue(RadiusProperty, value); }
		}

		public static readonly BindableProperty CurvedBackgroundColorProperty =
            BindableProperty.Create("CurvedBackgroundColor", typeof(Color), typeof(RLabel), Color.Default);

		public Color CurvedBackgroundColor
		{
			get { return (Color)GetValue(CurvedBackgroundColorProperty); 	}
			set { SetValue(CurvedBackgroundColorProperty, value); }
		}

        /// <summary>
        /// A plain field, not a bindable property, so setting it raises no property change
        /// notification.
        /// </summary>
        public double TextSize;


    }
}
