/*
 * Label that carries three bindable flags (LongPress, Touch, Tap, all false by default) and
 * callback slots for long press, touch begin, move and end, and tap. This class only stores them;
 * nothing in it reads the flags or calls the callbacks.
 */
using System;
using Xamarin.Forms;
namespace Brinovo
{
    public class LPLabel : Label
    {
        public static readonly BindableProperty LongPressProperty =
            BindableProperty.Create("LongPress", typeof(bool), typeof(LPLabel), false);

        public bool LongPress
        {
            set { SetValue(LongPressProperty, value); }
            get { return (bool)GetValue(LongPressProperty); }
        }

        public static readonly BindableProperty TouchProperty =
            BindableProperty.Create("Touch", typeof(bool), typeof(LPLabel), false);

        public bool Touch
        {
            set { SetValue(TouchProperty, value); }
            get { return (bool)GetValue(TouchProperty); }
        }

        public static readonly BindableProperty TapProperty =
            BindableProperty.Create("Tap", typeof(bool), typeof(LPLabel), false);

        public bool Tap
        {
            set { SetValue(TapProperty, value); }
            get { return (bool)GetValue(TapProperty); }
        }

        public Action<LPLabel> OnLongPress;
        public Action<LPLabel, Point> OnTouchBegin;
        public Action<LPLabel, Point> OnTouchEnd;
        /// <summary>
        /// The move callback receives two points, while begin and end receive one each.
        /// </summary>
        public Action<LPLabel, Point, Point> OnTouchMove;
        public EventHandler OnTap;
    }
}
