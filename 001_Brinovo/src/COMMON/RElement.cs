/*
 * TouchHandler lets code raise touch-down, touch-up, tap and double-tap events through its Fire
 * methods, and each does nothing when no one is subscribed. RCellObject is a plain holder for one
 * cell's text, styling and geometry, with no behavior of its own.
 */
using System;
using Common;
using Xamarin.Forms;

namespace Common
{
    public class TouchHandler
    {
        public event EventHandler TouchDown;
        public event EventHandler TouchUp;
        public event EventHandler Tapped;
        public event EventHandler DoubleTapped;

        /// <summary>
        /// Every Fire method passes the caller's sender and args through unchanged.
        /// </summary>
        public void FireTouchDown(object sender, EventArgs e)
        {
            TouchDown?.Invoke(sender, e);
        }
        public void FireTouchUp(object sender, EventArgs e)
        {
            TouchUp?.Invoke(sender, e);
        }

        public void FireTapped(object sender, EventArgs e)
        {
            Tapped?.Invoke(sender, e);
        }

        public void FireDoubleTapped(object sender, EventArgs e)
        {
            DoubleTapped?.Invoke(sender, e);
        }



    }

    public class RCellObject
    {
        public string Key;
        public string Text;
        public string FontStyle;
        public double FontSize;
        public string TextType;
        public string Color;
        public string Align;
        public Rectangle Rect;
        public Size Size;
        public Size SizeOptimal;
    }

}
