// Stand-in of Mono.Android's Android.Views, Android.Views.InputMethods, Android.Widget, Android.Webkit and
// Android.Print: the members the Android head calls. Views hold their properties; nothing is drawn on a device.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
    [Flags]
    public enum SoftInput
    {
        AdjustResize = 0x10
    }

    [Flags]
    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Mask = 0xff
    }

    public class MotionEvent : Java.Lang.Object
    {
        public MotionEventActions Action { get; set; }
        public float RawX { get; set; }
        public float RawY { get; set; }
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public int Id { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        /// <summary>
        /// Sizes come from the layout parameters here, so MATCH_PARENT gives -1, unlike Android,
        /// where Width and Height are the laid-out size in pixels.
        /// </summary>
        public virtual int Width => LayoutParameters?.Width ?? 0;
        public virtual int Height => LayoutParameters?.Height ?? 0;
        /// <summary>
        /// Always the view itself in this stub, unlike Android, which returns the topmost view of
        /// the hierarchy the view is attached to.
        /// </summary>
        public View RootView => this;
        public bool DrawingCacheEnabled { get; set; }
        /// <summary>
        /// Always null in this stub, unlike Android, which gives a token once the view is attached
        /// to a window.
        /// </summary>
        public Android.OS.IBinder WindowToken => null;
        public ViewTreeObserver ViewTreeObserver { get; } = new ViewTreeObserver();
        public int ScrollBarSize { get; set; }
        public bool HorizontalScrollBarEnabled { get; set; }
        public bool VerticalScrollBarEnabled { get; set; }
        public bool HorizontalFadingEdgeEnabled { get; set; }

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<TouchEventArgs> Touch;
        public event EventHandler<ScrollChangeEventArgs> ScrollChange;
        public bool HasOnClickListeners => Click != null;
        internal bool ListensToLongClick => LongClick != null;
        internal bool ListensToTouch => Touch != null;

        // A finger put down, moved or lifted at a point of the screen, as the system gives it to the view.
        internal void PerformTouch(MotionEventActions action, double x, double y)
        {
            Touch?.Invoke(this, new TouchEventArgs { Event = new MotionEvent { Action = action, RawX = (float)x, RawY = (float)y } });
        }

        protected void OnScrollChanged(int l, int t, int oldl, int oldt)
        {
            ScrollChange?.Invoke(this, new ScrollChangeEventArgs());
        }

        // A tap on the view, as the system gives it: its click listeners run.
        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        public bool PerformLongClick()
        {
            LongClick?.Invoke(this, new LongClickEventArgs());
            return LongClick != null;
        }

        public void Draw(Canvas canvas)
        {
            OnDraw(canvas);
        }

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        /// <summary>
        /// Always false in this stub, unlike Android, where a clickable view handles the event and
        /// returns true.
        /// </summary>
        public virtual bool OnTouchEvent(MotionEvent e)
        {
            return false;
        }

        /// <summary>
        /// An empty body in this stub: no redraw follows, and OnDraw runs only through Draw.
        /// </summary>
        public void Invalidate()
        {
        }

        public void SetBackground(Android.Graphics.Drawables.Drawable background)
        {
        }

        // The part of the window that no system bar or keyboard covers: the whole display here.
        public void GetWindowVisibleDisplayFrame(Rect outRect)
        {
            Android.Util.DisplayMetrics m = Android.App.Application.Context.Resources.DisplayMetrics;
            outRect.Set(0, 0, m.WidthPixels, m.HeightPixels);
        }

        public class LongClickEventArgs : EventArgs
        {
        }

        public class TouchEventArgs : EventArgs
        {
            public MotionEvent Event { get; set; }
        }

        public class ScrollChangeEventArgs : EventArgs
        {
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index)
        {
            return children[index];
        }

        public void AddView(View child)
        {
            children.Add(child);
        }

        public class LayoutParams : Java.Lang.Object
        {
            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }
    }

    public class ViewTreeObserver : Java.Lang.Object
    {
        readonly List<IOnGlobalLayoutListener> listeners = new List<IOnGlobalLayoutListener>();

        /// <summary>
        /// Listeners are kept but never called in this stub, unlike Android, which calls
        /// OnGlobalLayout after each layout pass.
        /// </summary>
        public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener listener)
        {
            listeners.Add(listener);
        }

        public interface IOnGlobalLayoutListener
        {
            void OnGlobalLayout();
        }
    }

    // The decor view fills the display.
    class DecorView : View
    {
        public DecorView() : base(Android.App.Application.Context)
        {
        }

        public override int Width => Context.Resources.DisplayMetrics.WidthPixels;
        public override int Height => Context.Resources.DisplayMetrics.HeightPixels;
    }

    public class Window : Java.Lang.Object
    {
        public View DecorView { get; } = new DecorView();
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    public class Display : Java.Lang.Object
    {
        public void GetMetrics(Android.Util.DisplayMetrics outMetrics)
        {
            Android.Util.DisplayMetrics m = Android.App.Application.Context.Resources.DisplayMetrics;
            outMetrics.WidthPixels = m.WidthPixels;
            outMetrics.HeightPixels = m.HeightPixels;
            outMetrics.Density = m.Density;
            outMetrics.ScaledDensity = m.ScaledDensity;
        }
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags
    {
        None = 0
    }

    [Flags]
    public enum ShowFlags
    {
        Implicit = 1
    }

    // No soft keyboard on this device: the screen's own commands type the text.
    public class InputMethodManager : Java.Lang.Object
    {
        public bool IsAcceptingText => false;

        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags)
        {
            return false;
        }

        public bool ShowSoftInput(View view, ShowFlags flags)
        {
            return false;
        }
    }
}

namespace Android.Widget
{
    public class FrameLayout : Android.Views.ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }
    }

    public class TextView : Android.Views.View
    {
        public TextView(Context context) : base(context)
        {
        }

        public float TextSize { get; private set; }

        public void SetTextSize(Android.Util.ComplexUnitType unit, float size)
        {
            TextSize = Android.Util.TypedValue.ApplyDimension(unit, size, Context.Resources.DisplayMetrics);
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public Android.Text.InputTypes InputType { get; set; } = Android.Text.InputTypes.ClassText;
    }

    public class ListView : Android.Views.ViewGroup
    {
        public ListView(Context context) : base(context)
        {
        }

        public Android.Graphics.Drawables.Drawable Divider { get; set; }
        public int DividerHeight { get; set; }
        public int SelectedItemPosition { get; private set; } = -1;
        public int FirstVisiblePosition => 0;
        public int LastVisiblePosition => Count - 1;
        public int Count => ChildCount;

        public void SetFooterDividersEnabled(bool footerDividersEnabled)
        {
        }

        public void SetSelection(int position)
        {
            SelectedItemPosition = position;
        }

        // The list shows all its rows here: a scroll reaches its end.
        public void ScrollListBy(int y)
        {
            OnScrollChanged(0, y, 0, 0);
        }
    }
}

namespace Android.Webkit
{
    public class CookieManager : Java.Lang.Object
    {
        public static CookieManager Instance { get; } = new CookieManager();

        // The web views here keep no cookies.
        public void RemoveAllCookie()
        {
        }
    }

    public class WebSettings : Java.Lang.Object
    {
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; }

        public void SetSupportZoom(bool support)
        {
        }
    }

    public class WebView : Android.Widget.FrameLayout
    {
        public WebView(Context context) : base(context)
        {
        }

        public int ContentHeight => 0;
        public WebSettings Settings { get; } = new WebSettings();

        /// <summary>
        /// An empty body in this stub: no page is loaded, so ContentHeight stays 0.
        /// </summary>
        public void LoadUrl(string url, IDictionary<string, string> additionalHttpHeaders)
        {
        }

        public void SetInitialScale(int scaleInPercent)
        {
        }

        public Android.Print.PrintDocumentAdapter CreatePrintDocumentAdapter(string documentName)
        {
            return new Android.Print.PrintDocumentAdapter();
        }
    }
}

namespace Android.Print
{
    public class PrintDocumentAdapter : Java.Lang.Object
    {
    }

    public class PrintAttributes : Java.Lang.Object
    {
    }

    public class PrintJob : Java.Lang.Object
    {
    }

    // No printer here: the job is dropped.
    public class PrintManager : Java.Lang.Object
    {
        public PrintJob Print(string printJobName, PrintDocumentAdapter documentAdapter, PrintAttributes attributes)
        {
            return new PrintJob();
        }
    }
}
