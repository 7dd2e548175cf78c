/*
 * Shows a stepper of three 40-wide cells in a 120 by 40 layout: a minus image, the value label and
 * a plus image. One tap recognizer is shared by all three and tells them apart by ClassId. Minus
 * and plus change Value by step (1 when step is 0) and report the new value through the change
 * callback. UpdateValue then swaps the button images between their enabled and disabled looks.
 */
using System;
using Xamarin.Forms;

namespace Common
{
	public class TornevioCount : AbsoluteLayout
	{
		int gmin;
		/// <summary>
		/// A max of 0 means no upper limit, so plus never greys out.
		/// </summary>
		int gmax;
		public int Value;
		/// <summary>
		/// Sets the value.
		/// </summary>
		/// <param name="val">Value.</param>
		public void SetValue(int val)
		{
			// Sets the value from code without calling the change callback, then refreshes the
			// images and label.
			Value = val;
			UpdateValue();
		}

		void UpdateValue()
		{
			// Each child is found by the ClassId given in the constructor. Minus shows disabled at
			// or below min, and plus at or above a non-zero max.
			Image i = (Image)Utils.FindByClassName(this, "MINUS");
			if (Value <= gmin)
			{
				i.Source = Tools.ColorRenlevexScheme + "renlevex_popup_minus_disabled.png";
			}
			else
			{
				i.Source = Tools.ColorRenlevexScheme + "renlevex_popup_minus.png";
			}
			i = (Image)Utils.FindByClassName(this, "PLUS");
			if ((gmax > 0) && (Value >= gmax))
			{
				i.Source = Tools.ColorRenlevexScheme + "renlevex_popup_plus_disabled.png";
			}
			else { 
				i.Source = Tools.ColorRenlevexScheme + "renlevex_popup_plus.png";
			}
			Label l = (Label)Utils.FindByClassName(this, "VALUE");
			l.Text = Value.ToString();
		}

		// Конструктор
		public TornevioCount(int value, Action<int> change, int min = 0, int max = 0, int step = 0)
		{
			Value = value;
			gmin = min;
			gmax = max;
			TapGestureRecognizer tap = new TapGestureRecognizer();
			tap.Tapped += (object o, EventArgs e) => {
				// Minus acts only while Value is above min. Plus acts only while Value is below
				// max, or when max is 0. Tapping the label matches neither case and just
				// refreshes.
				if (((Element)o).ClassId == "MINUS" && Value > gmin)
				{
					// кнопка МИНУС
					if (step == 0)
					{
						Value -= 1;
					}
					else
					{
						Value -= step;
					}
					change(Value);
				}
				if (((Element)o).ClassId == "PLUS")
				{
					// кнопка ПЛЮС
					if ((Value < gmax) || (gmax == 0))
					{
						if (step == 0)
						{
							Value += 1;
						}
						else
						{
							Value += step;
						}
						change(Value);
					}
				}
				UpdateValue();
			};
			// The initial images follow the same rules as UpdateValue, using the constructor
			// value.
			Image im = new Image();
			if (value <= gmin)
			{
				im.Source = Tools.ColorRenlevexScheme + "renlevex_popup_minus_disabled.png";
			}
			else
			{
				im.Source = Tools.ColorRenlevexScheme + "renlevex_popup_minus.png";
			}
			im.ClassId = "MINUS";
			AbsoluteLayout.SetLayoutBounds(im, new Rectangle(0, 0, 40, 40));
			im.GestureRecognizers.Add(tap);
			Children.Add(im);

			Image im2 = new Image();
			if ((gmax > 0) && (value >= gmax))
			{
				im2.Source = Tools.ColorRenlevexScheme + "renlevex_popup_plus_disabled.png";
			}
			else
			{
				im2.Source = Tools.ColorRenlevexScheme + "renlevex_popup_plus.png";
			}
			im2.ClassId = "PLUS";
			AbsoluteLayout.SetLayoutBounds(im2, new Rectangle(80, 0, 40, 40));
			im2.GestureRecognizers.Add(tap);
			Children.Add(im2);

			RLabel l = new RLabel();
			l.Text = value.ToString();
			l.ClassId = "VALUE";
			l.FontSize = Tools.FontSmall;
			l.FontAttributes = FontAttributes.Bold;
			l.HorizontalTextAlignment = TextAlignment.Center;
			l.VerticalTextAlignment = TextAlignment.Center;
			l.TextColor = Color.FromHex(Tools.ColorRenlevexBlue);
			AbsoluteLayout.SetLayoutBounds(l, new Rectangle(40, 0, 40, 40));
			l.GestureRecognizers.Add(tap);
			Children.Add(l);

			this.WidthRequest = 120;
			this.HeightRequest = 40;
		}
	}
}
