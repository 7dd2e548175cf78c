/*
 * REntry extends Entry with bindable properties for corner radius, border, background color and
 * uppercase, plus a key callback and a highlight color. The class only stores these values and
 * their defaults for other code to read.
 */
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Common
{
    public class REntry:Entry
    {
         
        public Action<string> OnKeyDown;



		/// <summary>
		/// Registered under the name CurvedCornerRadius, not the field name. The default is written
		/// as 5.0 so it matches the double return type.
		/// </summary>
		public static readonly BindableProperty RadiusProperty = BindableProperty.Create(propertyName: "CurvedCornerRadius", returnType: typeof(double), declaringType: typeof(REntry), defaultValue: 5.0);
		public double CurvedCornerRadius
		{
			get { return (double)GetValue(RadiusProperty); }
			set { SetValue(RadiusProperty, value); }
		}

        public static readonly BindableProperty BorderProperty =BindableProperty.Create(nameof(Border), typeof(bool), typeof(REntry), true);
        public bool Border
        {
            get { return (bool)GetValue(BorderProperty); }
            set { SetValue(BorderProperty, value); }
        }

		public static readonly BindableProperty CurvedBackgroundColorProperty = BindableProperty.Create(propertyName: "CurvedBackgroundColor", returnType: typeof(Color), declaringType: typeof(REntry), defaultValue: Color.Default);
		public Color CurvedBackgroundColor
		{
			get { return (Color)GetValue(CurvedBackgroundColorProperty); }
			set { SetValue(CurvedBackgroundColorProperty, value); }
		}

		public static readonly BindableProperty UppercaseProperty = BindableProperty.Create(propertyName: "Uppercase", returnType: typeof(bool), declaringType: typeof(REntry), defaultValue: false);
		public bool Uppercase
		{
			get { return (bool)GetValue(UppercaseProperty); }
			set { SetValue(UppercaseProperty, value); }
		}


        /// <summary>
        /// Hex color without a leading '#'. It is a plain field, not a bindable property, so
        /// bindings and styles cannot set it.
        /// </summary>
        public string HiliteColor = "00AAFF";

    }
}
