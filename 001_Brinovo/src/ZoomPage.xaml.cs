/*
 * Shows one image full-screen below a caption bar and lets the user zoom and drag it. Prepare sets
 * the caption and the image source. Each size change runs Resize, which lays the image and an
 * extra AbsoluteLayout, gpad, over the same area below Tools.TopGrid. Pan and pinch gestures are
 * attached to gpad and move or scale gimage through its layout bounds, clamping so the scaled
 * image keeps covering the page edges. The back button and a swipe both close the page through
 * App.CloseWindow.
 */
using System;
using System.Net.Mail;
using Common;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace Brinovo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ZoomPage : ContentPage
	{
		string gurl;
		int gflag;
		/// <summary>
		/// Image position captured when a pan starts. TotalX and TotalY are cumulative from that
		/// start, so each Running update adds them to this point.
		/// </summary>
		Point gpoint;
		AbsoluteLayout gpad;
		public ZoomPage()
		{
			InitializeComponent();
			NavigationPage.SetHasNavigationBar(this, false);
			On<iOS>().SetModalPresentationStyle(UIModalPresentationStyle.FullScreen);
			gpad = new AbsoluteLayout();
			main.Children.Add(gpad);
			SizeChanged += (object sender, EventArgs e) =>
			{
				Resize();
			};
			PanGestureRecognizer pan = new PanGestureRecognizer();
			pan.PanUpdated += (sender, e) =>
			{
				if (e.StatusType == GestureStatus.Started)
				{
					gpoint = new Point(gimage.X, gimage.Y);
				}
				if (e.StatusType == GestureStatus.Running)
				{
					double dx = e.TotalX;
					double dy = e.TotalY;
					// Scale grows around the image centre, so the visible left edge is X + (Width
					// - Width*Scale)/2. Example: with Width 400 and Scale 2 the offset is -200, so
					// from X 0 the edges sit at -200 and 600, and dx is clamped to between -200
					// and 200 on a 400-wide page.
					if ((gimage.Width - gimage.Width * gimage.Scale)/2 + gpoint.X + dx > 0)
					{
						dx = -((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X);
					}
					if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X + gimage.Width*gimage.Scale + dx < Width)
					{
						dx = Width - ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X + gimage.Width * gimage.Scale);
					}
					// Vertically, the top edge may not move below Tools.TopGrid and the bottom
					// edge may not rise above the page height.
					if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y + dy > Tools.TopGrid)
					{
						dy = Tools.TopGrid- ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y);
					}
					if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y + gimage.Height* gimage.Scale + dy < Height)
					{
						dy = Height - ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y + gimage.Height * gimage.Scale);
					}
					PlatformApp.OutputDebugString("x=" + (gpoint.X + dx).ToString() + "> dx=" + dx.ToString()+ "> gestireid="+e.GestureId.ToString() );
					AbsoluteLayout.SetLayoutBounds(gimage, new Rectangle(gpoint.X + dx, gpoint.Y + dy, gimage.Width, gimage.Height));
				}
			};
			var pinch = new PinchGestureRecognizer();
			pinch.PinchUpdated += (sender, e) =>
			{
				PlatformApp.OutputDebugString("e=" + e.Scale.ToString());
				// The new factor is multiplied into the current scale. It is ignored when the
				// product would drop below 1 or reach 5.
				if (gimage.Scale * e.Scale >= 1 && gimage.Scale * e.Scale < 5)
					gimage.Scale *= e.Scale;
				// After scaling, the current position is clamped with the same edge rules as
				// panning, so zooming out cannot expose a gap.
				double x = gimage.X;
				double y = gimage.Y;
				if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + x > 0)
				{
					x = -((gimage.Width - gimage.Width * gimage.Scale) / 2);
				}
				if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gimage.Width * gimage.Scale + x < Width)
				{
					x = Width - ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gimage.Width * gimage.Scale);
				}
				if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + y > Tools.TopGrid)
				{
					y = Tools.TopGrid-((gimage.Height - gimage.Height * gimage.Scale) / 2);
				}
				if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gimage.Height * gimage.Scale + y < Height)
				{
					y = Height - ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gimage.Height * gimage.Scale);
				}
				AbsoluteLayout.SetLayoutBounds(gimage, new Rectangle(x, y, gimage.Width, gimage.Height));
			};               
			gpad.GestureRecognizers.Add(pan);
			gpad.GestureRecognizers.Add(pinch);
        }
		void Resize()
		{
			App.AlignCaption(back, caption, null);
			App.SwipeResize(this);
			// The image and gpad both fill the area under the caption bar. Scale is not reset
			// here.
			AbsoluteLayout.SetLayoutBounds(gimage, new Rectangle(0, Tools.TopGrid, this.Width, this.Height-Tools.TopGrid));
			AbsoluteLayout.SetLayoutBounds(gpad, new Rectangle(0, Tools.TopGrid, this.Width, this.Height - Tools.TopGrid));
		}
		public void Prepare(int flag, string cap, string url, Action after, byte[] pshot)
		{
			App.UpdateColor(this.main, "cap_back.png", null);
			App.SwipePrepare( swipeback, pshot);
			caption.Text = cap;
			gurl = url;
			gflag = flag;
			// The url string is assigned through the implicit string conversion of ImageSource.
			gimage.Source = url;
		}
		public void OnMenuClick(object sender, EventArgs e)
		{
			if (sender == this.back)
            {
				// The page is disabled first, so further taps are ignored while it closes.
				IsEnabled = false;
				App.CloseWindow(this, "", true);
			}
		}
		void OnSwipe(object sender, PanUpdatedEventArgs e)
		{
			// App.OnSwipe receives a callback that closes the page with false as the last
			// argument, where the back button passes true.
			App.OnSwipe(this, sender, e, (object sender2, EventArgs e2) => { App.CloseWindow(this, "", false); });
		}
	}
}
