/*
 * Extends a Xamarin.Forms Label with public touch callbacks and three two-way bool bindable
 * properties. The label stores these but never raises any callback itself, so whatever assigns
 * them decides when each one fires.
 */
using System;
using Xamarin.Forms;

namespace Common
{
    public class LPLabel : Label
    {
        /// <summary>
        /// Callback fields start null, so invoking one before it is assigned throws
        /// NullReferenceException. Each callback receives the label itself as its first argument.
        /// </summary>
        public Action<LPLabel> OnLongPress;
        public Action<LPLabel, Point> OnTouchBegin;
        public Action<LPLabel, Point> OnTouchEnd;
        public Action<LPLabel, Point, Point> OnTouchMove;
        public EventHandler OnTap;
        /// <summary>
        /// Each flag defaults to false and binds TwoWay, so a value set through the property flows
        /// back to the bound source.
        /// </summary>
        public static readonly BindableProperty LongPressProperty =
            BindableProperty.Create("LongPress", typeof(bool), typeof(LPLabel), default(bool), BindingMode.TwoWay);
        public static readonly BindableProperty TouchProperty =
            BindableProperty.Create("Touch", typeof(bool), typeof(LPLabel), default(bool), BindingMode.TwoWay);
        public static readonly BindableProperty TapProperty =
            BindableProperty.Create("Tap", typeof(bool), typeof(LPLabel), default(bool), BindingMode.TwoWay);

        public bool LongPress
        {
            get { return (bool)GetValue(LongPressProperty); }
            set { SetValue(LongPressProperty, value); }
        }
        public bool Touch
        {
            get { return (bool)GetValue(TouchProperty); }
            set { SetValue(TouchProperty, value); }
        }
        public bool Tap
        {
            get { return (bool)GetValue(TapProperty); }
            set { SetValue(TapProperty, value); }
        }
        public LPLabel() { }
    }
}
