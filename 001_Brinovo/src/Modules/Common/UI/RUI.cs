/*
 * Draws a two-state switch from three stacked images: an off background, an on background and a
 * thumb that slides across them. SetToggle sets the state at once and raises no event. A tap flips
 * IsToggled, animates the images over 150 ms and calls Toggled 200 ms later, after the animation
 * has ended.
 */
using Xamarin.Forms;
using System;


namespace Common
{ 
	public class RSwitch:AbsoluteLayout
	{
		Image imgoff;
		Image imgon;
		Image imgthumb;
		public Action<Object,bool> Toggled;
		public bool IsToggled;
		public void SetToggle(bool tg) 
		{
			IsToggled = tg;
			if (tg) {
				imgoff.Opacity = 0;
				imgon.Opacity = 1;
				// Offsets assume artwork 350 units wide: with a width of 70 the thumb starts at x
				// 8, is 36 wide and shifts 22 when on.
				imgthumb.TranslationX = WidthRequest/350*110;
			} else {
				imgoff.Opacity = 1;
				imgon.Opacity = 0;
				imgthumb.TranslationX =0;
			}
		}
		public RSwitch(string imoff,string imon,string imthumb,double width,double height)
		{
			WidthRequest=width;
			HeightRequest=height;

			imgoff=new Image();
			AbsoluteLayout.SetLayoutBounds(imgoff,new Rectangle(0,0,width,height));
			imgoff.Source=imoff;
			imgoff.Aspect=Aspect.Fill;
			Children.Add(imgoff);
			imgoff.IsEnabled = false;

			imgon=new Image();
			AbsoluteLayout.SetLayoutBounds(imgon,new Rectangle(0,0,width,height));
			imgon.Source=imon;
			imgon.Aspect=Aspect.Fill;
			Children.Add(imgon);
			imgon.IsEnabled = false;

			imgthumb=new Image();
			AbsoluteLayout.SetLayoutBounds(imgthumb,new Rectangle(width/350*40,0,width/350*180,height));
			imgthumb.Source=imthumb;
			Children.Add(imgthumb);
			imgthumb.IsEnabled = false;

			SetToggle (false);

			var tg=new TapGestureRecognizer();
			tg.Tapped+=(o,e)=> {
				IsToggled=!IsToggled;
				if (IsToggled) {
					imgoff.FadeTo (0, 150);
					imgon.FadeTo (1, 150);
					imgthumb.TranslateTo (width/350*110,0, 150);
				} else {
					imgoff.FadeTo (1, 150);
					imgon.FadeTo (0, 150);
					imgthumb.TranslateTo (0,0,150);
				}
				// Returning false makes the timer run once, so Toggled fires a single time per tap
				// and gets the new state.
				Device.StartTimer(TimeSpan.FromMilliseconds(200), () => 
				{
					if (Toggled!=null) { Toggled(this,IsToggled); }
					return false;
				});				
			};
			GestureRecognizers.Add(tg);
		}
	}
}
