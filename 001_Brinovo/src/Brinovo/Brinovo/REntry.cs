/*
 * Entry with bindable styling options: corner radius (default 5.0), border (default true),
 * background colour (default Color.Default) and an uppercase flag (default false). Each property
 * only stores its value through the bindable property system.
 */
using Xamarin.Forms;

namespace Brinovo
{
	public class REntry : Entry
	{
        /// <summary>
        /// Registered under the name "CurvedCornerRadius", which is the name bindings and styles
        /// must use, not the field's name.
        /// </summary>
        public static readonly BindableProperty RadiusProperty =
			BindableProperty.Create("CurvedCornerRadius", typeof(double), typeof(REntry), 5.0);

        public double CurvedCornerRadius
        {
			get { return (double)GetValue(RadiusProperty); }
			set { SetValue(RadiusProperty, value); }
        }

        public static readonly BindableProperty BorderProperty =
            BindableProperty.Create("Border", typeof(bool), typeof(REntry), true);

        public bool Border
        {
            get { return (bool)GetValue(BorderProperty); }
            set { SetValue(BorderProperty, value); }
        }

        public static readonly BindableProperty CurvedBackgroundColorProperty =
            BindableProperty.Create("CurvedBackgroundColor", typeof(Color), typeof(REntry), Color.Default);

        public Color CurvedBackgroundColor
        {
            get { return (Color)GetValue(CurvedBackgroundColorProperty); }
            set { SetValue(CurvedBackgroundColorProperty, value); }
        }

        public static readonly BindableProperty UppercaseProperty =
            BindableProperty.Create("Uppercase", typeof(bool), typeof(REntry), false);

        public bool Uppercase
        {
            get { return (bool)GetValue(UppercaseProperty); }
            set { SetValue(UppercaseProperty, value); }
        }



    }
}
