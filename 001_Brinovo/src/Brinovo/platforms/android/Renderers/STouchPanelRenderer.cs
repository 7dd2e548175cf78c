/*
 * Turns Android touch events on an STouchPanel into the panel's begin, move and end callbacks, in
 * device-independent units. One Prev point, reset on every Down, holds the last move position, so
 * OnTouchMove gets both the previous point and the current one.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Common;
using Microsoft.Maui.Controls.Handlers.Compatibility;
using Android.Text;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Media;
using Microsoft.Maui;

namespace Brinovo.Droid.Renderers
{
    public class STouchPanelRenderer : VisualElementRenderer<STouchPanel>
    {
        /// <summary>
        /// -10000 marks that no earlier move point exists yet; the move branch checks only its X.
        /// </summary>
        private Microsoft.Maui.Graphics.Point Prev = new Microsoft.Maui.Graphics.Point(-10000, -10000);
        public STouchPanelRenderer(Android.Content.Context context) : base(context)
        {
			Touch += (object o, TouchEventArgs e) =>
			{
                STouchPanel pnl = Element;
                double dx = 0, dy = 0;
                Microsoft.Maui.Controls.View v = pnl;
                while (v != null)
                {
                    dx += v.X;
                    dy += v.Y;
                    if (v.Parent == null || !(v.Parent is Microsoft.Maui.Controls.View))
						break;
                    v = (Microsoft.Maui.Controls.View)v.Parent;
                };
                dx = dy = 0;

                DisplayMetrics mtrs = base.Context.Resources.DisplayMetrics;
                // Raw pixel positions are divided by the display density; for example, x = 300 px
                // at density 2.0 gives 150.
                Microsoft.Maui.Graphics.Point pt = new Microsoft.Maui.Graphics.Point(e.Event.GetX() / mtrs.Density, e.Event.GetY() / mtrs.Density);
                if (e.Event.Action == MotionEventActions.Down)
                    Prev = new Microsoft.Maui.Graphics.Point(-10000, -10000);
                // Down, Up and Move each call their handler only if it is assigned; other actions
                // such as Cancel call nothing.
                if (e.Event.Action == MotionEventActions.Down && base.Element.OnTouchBegin != null)
                    base.Element.OnTouchBegin(base.Element, pt);
                if (e.Event.Action == MotionEventActions.Up && base.Element.OnTouchEnd != null)
                    base.Element.OnTouchEnd(base.Element, pt);
                if (e.Event.Action == MotionEventActions.Move && base.Element.OnTouchMove != null)
                {
                    // The first move after a Down has no earlier point, so Prev becomes pt and the
                    // handler gets a zero-length step.
                    if (Prev.X == -10000)
						Prev = new Microsoft.Maui.Graphics.Point(pt.X, pt.Y);

					base.Element.OnTouchMove(base.Element, Prev, pt);
                    // Prev is only updated when OnTouchMove is assigned; without a handler it
                    // keeps the marker value.
                    Prev.X = pt.X;
                    Prev.Y = pt.Y;
                }
            };
        }
    }
}
