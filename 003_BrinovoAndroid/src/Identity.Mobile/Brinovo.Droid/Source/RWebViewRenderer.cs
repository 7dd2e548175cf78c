/*
 * Android renderers that map the Common custom controls onto native views: a web view, labels, an
 * entry, a scroll view, frames and table views, plus a circle-drawing view and a speech
 * recognition listener. The assembly attributes register renderers for LPLabel, RTableView and
 * TornevioTableView. Most renderers work in OnElementChanged: they cast Element to its Common
 * type, apply native settings, and install delegates on that element so shared code can call into
 * the native control, for example to get content height, navigate with a referer, redraw, or
 * scroll to a row. The frame renderers paint their own borders and shadows in OnDraw, converting
 * dp values to pixels. RecognitionListener turns Android speech callbacks into .NET events.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Common;

[assembly: ExportRenderer(typeof(LPLabel), typeof(Brinovo.Droid.LPLabelRenderer))]
[assembly: ExportRenderer(typeof(RTableView), typeof(Brinovo.Droid.RTableViewRenderer))]
[assembly: ExportRenderer(typeof(TornevioTableView), typeof(Brinovo.Droid.TornevioTableViewRenderer))]

namespace Brinovo.Droid
{
    public class RWebViewRenderer : WebViewRenderer
    {
        public RWebViewRenderer(Android.Content.Context context) : base(context)
        {
            this.AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);

            RWebView rootView = (RWebView)this.Element;
            // Shared code raises OnGetContentHeight and then reads contentheight, which this
            // handler fills from the native WebView's ContentHeight.
            rootView.OnGetContentHeight += () =>
            {
                rootView.contentheight = Control.ContentHeight;
            };
            // Navigation requested by shared code is loaded with an explicit Referer header built
            // from the value it supplies.
            rootView.OnNavigate += (string url, string referer) =>
            {
                Dictionary<string, string> dic = new Dictionary<string, string>();
                dic.Add("Referer", referer);
                Control.LoadUrl(url, dic);
            };

            // Enables pinch zoom only: built-in zoom is on, the on-screen zoom buttons are hidden,
            // and the page starts at 100% scale.
            if(rootView.Zoom && Control != null)
            {
                Control.Settings.SetSupportZoom(true);
                Control.Settings.BuiltInZoomControls = true;
                Control.Settings.DisplayZoomControls = false;
                Control.SetInitialScale(100);
            }
        }
    }
    public class RLabelRenderer : LabelRenderer
    {
        public RLabelRenderer(Android.Content.Context context) : base(context)
        {
            this.AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            Common.RLabel rootView = (Common.RLabel)Element;

            if (rootView == null) return;
            if (Control == null) return;

            // FontSize is truncated to an integer and applied in dip units, so 14.7 becomes 14
            // dip.
            Control.SetTextSize(Android.Util.ComplexUnitType.Dip, (int)rootView.FontSize);
        }
    }
    /// <summary>
    /// Label renderer that forwards native long-press, tap and raw touch events to the delegates on
    /// the Common LPLabel.
    /// </summary>
    public class LPLabelRenderer : LabelRenderer
    {
        /// <summary>
        /// Last touch point in dp. It is set on Down and advanced on each Move, so OnTouchMove
        /// receives the previous and the current positions. Point is a struct, so before any Down
        /// it holds (0,0).
        /// </summary>
        private Point Prev;
        public LPLabelRenderer(Android.Content.Context context) : base(context)
        {
            this.AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            Common.LPLabel rootView = (Common.LPLabel)Element;

            if (rootView == null) return;
            if (Control == null) return;

            Control.SetTextSize(Android.Util.ComplexUnitType.Dip, (int)rootView.FontSize);

            if (e.OldElement != null)
            {
                //Unsubscribe
                if (rootView.LongPress) Control.LongClick -= Ontvlongclicked;
                if (rootView.Tap) Control.Click -= OnTapClick;
                if (rootView.Touch) Control.Touch -= OnTouchEvent;
            }
            // Each handler is attached only if the element's matching LongPress, Tap or Touch flag
            // is set when the element arrives.
            if (e.NewElement != null)
            {
                //Subscribe
                if (rootView.LongPress) Control.LongClick += Ontvlongclicked;
                if (rootView.Tap) Control.Click += OnTapClick;
                if (rootView.Touch) Control.Touch += OnTouchEvent;
            }
        }
        private void Ontvlongclicked(object sender, Android.Views.View.LongClickEventArgs e)
        {
            LPLabel rootView = (Common.LPLabel)Element;
            if (rootView.LongPress) rootView.OnLongPress(rootView);
        }
        private void OnTapClick(object sender, System.EventArgs e)
        {
            LPLabel rootView = (LPLabel)Element;
            // When OnTap is not set, the tap is ignored.
            if (rootView.OnTap != null) rootView.OnTap(rootView, e);
        }

        private void OnTouchEvent(object sender, Android.Views.View.TouchEventArgs e)
        {
            Android.Util.DisplayMetrics metrics = Context.Resources.DisplayMetrics;

            Common.LPLabel rootView = (Common.LPLabel)Element;
            double ParentOffsetX = 0;
            double ParentOffsetY = 0;
            View p = rootView;
            while (p != null)
            {
                ParentOffsetX += p.X;
                ParentOffsetY += p.Y;
                if (p != null && p.Parent != null && p.Parent is View) p = (View)p.Parent; else break;
            }
            ParentOffsetX = 0;
            ParentOffsetY = 0;
            // With both offsets at zero, the point is the raw screen position divided by Density,
            // giving dp relative to the screen. For example, RawX 540 at density 3.0 gives X 180.
            Point point = new Point(
                        ((double)e.Event.RawX / metrics.Density) - ParentOffsetX,
                        ((double)e.Event.RawY / metrics.Density) - ParentOffsetY);

            // Masking removes the pointer index bits from Action so it can be compared with Down,
            // Move and Up.
            Android.Views.MotionEventActions action = e.Event.Action & Android.Views.MotionEventActions.Mask;
            // Press
            if (action == Android.Views.MotionEventActions.Down && rootView.Touch && rootView.OnTouchBegin != null)
            {
                Prev = new Point(point.X, point.Y);
                rootView.OnTouchBegin(rootView, point);
            }

            // Dragging
            if (action == Android.Views.MotionEventActions.Move && rootView.Touch && rootView.OnTouchMove != null)
            {
                // The callback receives the old Prev first, and only then does Prev advance, so
                // each call describes one movement step.
                rootView.OnTouchMove(rootView, Prev, point);
                Prev.X = point.X;
                Prev.Y = point.Y;
            }

            // Release
            if (action == Android.Views.MotionEventActions.Up && rootView.Touch && rootView.OnTouchEnd != null) rootView.OnTouchEnd(rootView, point);
        }
    }

    public class REntryRenderer : EntryRenderer
    {
        private Android.Graphics.Drawables.GradientDrawable _gradientBackground;
        public REntryRenderer(Android.Content.Context context) : base(context)
        {
            this.AutoPackage = false;
        }
        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            Common.REntry rootView = (Common.REntry)Element;

            if (rootView == null) return;

            if (Control != null) Control.SetTextSize(Android.Util.ComplexUnitType.Dip, (int)rootView.FontSize);

            // A new rounded-rectangle drawable replaces the native background on each element
            // change. Its fill and its 4 px stroke both use CurvedBackgroundColor, so the border
            // blends into the fill.
            _gradientBackground = new Android.Graphics.Drawables.GradientDrawable();
            _gradientBackground.SetShape(Android.Graphics.Drawables.ShapeType.Rectangle);
            _gradientBackground.SetColor(rootView.CurvedBackgroundColor.ToAndroid());
            _gradientBackground.SetStroke(4, rootView.CurvedBackgroundColor.ToAndroid());
            // The corner radius is given in dp and converted to pixels, so a radius of 10 on a
            // density-2.0 screen becomes 20 px.
            _gradientBackground.SetCornerRadius(DpToPixels(this.Context, (int)rootView.CurvedCornerRadius));
            Control.SetBackground(_gradientBackground);

            if (rootView.Uppercase)
            {
                // InputType is assigned rather than combined, so the keyboard shows capitals and
                // any input flags set earlier by the base renderer are dropped.
                Control.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagCapCharacters;
            }

        }
        /// <summary>
        /// ApplyDimension with Dip multiplies by the display density, so 8 dp at density 2.75
        /// becomes 22 px.
        /// </summary>
        public static float DpToPixels(Android.Content.Context context, float valueInDp)
        {
            Android.Util.DisplayMetrics metrics = context.Resources.DisplayMetrics;
            return Android.Util.TypedValue.ApplyDimension(Android.Util.ComplexUnitType.Dip, valueInDp, metrics);
        }
    }

    public class RScrollViewRenderer : ScrollViewRenderer
    {
        public RScrollViewRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(VisualElementChangedEventArgs e)
        {
            base.OnElementChanged(e);

            // Subscribes only on first attach, when there is no old element and Element is set.
            if (e.OldElement != null || this.Element == null)
                return;

            if (e.OldElement != null) e.OldElement.PropertyChanged -= OnElementPropertyChanged;
            e.NewElement.PropertyChanged += OnElementPropertyChanged;
        }

        /// <summary>
        /// HideScrollBar is checked on every property change of the element, so setting it after
        /// creation still takes effect. When it is set, scrollbars are switched off on the scroll
        /// view and on its first child.
        /// </summary>
        protected void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (this.Element == null) return;
            Common.RScrollView rootView = (Common.RScrollView)this.Element;
            if (rootView.HideScrollBar)
            {
                this.ScrollBarSize = 0;
                this.HorizontalScrollBarEnabled = false;
                this.VerticalScrollBarEnabled = false;
                this.HorizontalFadingEdgeEnabled = true;
                if (this.ChildCount > 0)
                {
                    this.GetChildAt(0).HorizontalScrollBarEnabled = false;
                    this.GetChildAt(0).VerticalScrollBarEnabled = false;
                }
            }
        }
        public override bool OnTouchEvent(Android.Views.MotionEvent ev)
        {
            Android.Views.MotionEventActions action = ev.Action & Android.Views.MotionEventActions.Mask;
            if (this.Element == null) return base.OnTouchEvent(ev);
            Common.RScrollView rootView = (Common.RScrollView)this.Element;
            // Release
            if (action == Android.Views.MotionEventActions.Up && rootView.Paging)
            {
                double x = rootView.ScrollX;
            }

            // Every touch event still goes to the base renderer, so normal scrolling is kept.
            return base.OnTouchEvent(ev);
        }
    }

    public class IconView : Android.Views.View
    {
        System.Collections.Generic.Dictionary<string, object> gdic;
        /// <summary>
        /// Drawing happens only after Init is called with flag 1. Any other value leaves the view
        /// blank.
        /// </summary>
        int gflag;

        protected override void OnDraw(Android.Graphics.Canvas canvas)
        {
            if (gflag == 1) {
                int w = (int)(Common.Tools.ToDouble(Common.Tools.DicValueString(gdic, "width")));
                int h = (int)(Common.Tools.ToDouble(Common.Tools.DicValueString(gdic, "height")));

                Color color = Color.FromHex(Common.Tools.DicValueString(gdic, "color"));

                Android.Graphics.Paint paint = new Android.Graphics.Paint();
                // Forms colour channels are doubles from 0 to 1. Scaling by 255 and truncating
                // gives 0–255 channels, and alpha is forced to fully opaque.
                paint.SetARGB(255, (int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255));
                paint.SetStyle(Android.Graphics.Paint.Style.Fill);

                Android.Graphics.Path path = new Android.Graphics.Path();
                // The circle is centred at (w, w) with radius w, so it touches the top and left
                // edges. A width of 12 gives a circle centred at (12,12) with a diameter of 24
                // canvas units.
                path.AddCircle(w, w, w, Android.Graphics.Path.Direction.Cw);
                canvas.DrawPath(path, paint);

                Android.Graphics.Paint borderpaint = new Android.Graphics.Paint();
                // The outline strokes the same path 2 px wide in black at alpha 40 of 255.
                borderpaint.SetARGB(40, 0, 0, 0);
                borderpaint.SetStyle(Android.Graphics.Paint.Style.Stroke);
                borderpaint.StrokeWidth = 2;
                canvas.DrawPath(path, borderpaint);
            }
        }
        public void Init(int flag, System.Collections.Generic.Dictionary<string, object> dic)
        {
            // The dictionary is copied, so later changes the caller makes to its own dictionary do
            // not reach OnDraw. Init itself does not request a redraw.
            this.gdic = new System.Collections.Generic.Dictionary<string, object>(dic);
            this.gflag = flag;
        }
        public IconView(Android.Content.Context context) : base(context)
        {
        }
    }
    public class RFrameViewRenderer : FrameRenderer
    {
        public RFrameViewRenderer(Android.Content.Context context) : base(context)
        {
        }

        public static float DpToPixels(Android.Content.Context context, double valueInDp)
        {
            Android.Util.DisplayMetrics metrics = context.Resources.DisplayMetrics;
            return Android.Util.TypedValue.ApplyDimension(Android.Util.ComplexUnitType.Dip, (float)(valueInDp), metrics);
        }
        protected override void OnDraw(Android.Graphics.Canvas canvas)
        {
            base.OnDraw(canvas);
            if (this.Element == null) return;
            Common.RFrame rootView = (Common.RFrame)this.Element;
            // The custom border is drawn after the base frame, and only when the style is DOT or
            // the border width is positive.
            if (rootView.BorderStyle == "DOT" || rootView.BorderWidth > 0)
            {
                //------Under Border
                Android.Graphics.Paint dbv = new Android.Graphics.Paint();
                dbv.AntiAlias = true;
                dbv.SetStyle(Android.Graphics.Paint.Style.Stroke);
                dbv.StrokeWidth = DpToPixels(this.Context, 2);
                dbv.Color = rootView.BackgroundColor.ToAndroid();
                //------Control Border
                Android.Graphics.Paint dv = new Android.Graphics.Paint();
                dv.AntiAlias = true;
                dv.SetStyle(Android.Graphics.Paint.Style.Stroke);
                dv.StrokeWidth = DpToPixels(this.Context, rootView.BorderWidth);
                // DOT dashes are as long as the border width, and each gap is three times that. A
                // 2 dp border at density 2 gives 4 px dashes and 12 px gaps.
                if (rootView.BorderStyle == "DOT") dv.SetPathEffect(new Android.Graphics.DashPathEffect(new float[] { DpToPixels(this.Context, rootView.BorderWidth), DpToPixels(this.Context, rootView.BorderWidth) * 3 }, 0));
                dv.Color = rootView.BorderColor.ToAndroid();

                Android.Graphics.Rect r = new Android.Graphics.Rect();
                canvas.GetClipBounds(r);
                float w = DpToPixels(this.Context, rootView.BorderWidth);
                canvas.DrawRoundRect(new Android.Graphics.RectF(r.Left, r.Top, r.Right, r.Bottom), DpToPixels(this.Context, rootView.CornerRadius), DpToPixels(this.Context, rootView.CornerRadius), dbv);
                canvas.DrawRoundRect(new Android.Graphics.RectF(r.Left + w, r.Top + w, r.Right - w, r.Bottom - w), DpToPixels(this.Context, rootView.CornerRadius), DpToPixels(this.Context, rootView.CornerRadius), dv);
            }
        }
        protected override void OnElementChanged(ElementChangedEventArgs<Frame> e)
        {
            base.OnElementChanged(e);

            Common.RFrame rootView = (Common.RFrame)Element;
            if (rootView == null) return;

            // Assigning the delegate replaces any earlier one. Shared code calls it to force a
            // repaint, because Invalidate schedules OnDraw again.
            rootView.OnRefresh = () =>
            {
                this.Invalidate();
            };
        }
    }
    public class ShadowFrameViewRenderer : FrameRenderer
    {
        public ShadowFrameViewRenderer(Android.Content.Context context) : base(context)
        {
        }

        public static float DpToPixels(Android.Content.Context context, double valueInDp)
        {
            Android.Util.DisplayMetrics metrics = context.Resources.DisplayMetrics;
            return Android.Util.TypedValue.ApplyDimension(Android.Util.ComplexUnitType.Dip, (float)(valueInDp), metrics);            
        }

        /// <summary>
        /// Interpolates each channel linearly, moving step/steps of the way from the first colour
        /// to the second, and takes alpha from the second colour. For example, red going from 0.0
        /// to 1.0 with steps 10 and step 3 gives 0.3.
        /// </summary>
        private Color ColorGradient(string from, string to, int steps, int step)
        {
            Color from_color = Color.FromHex(from);
            float from_r = (float)from_color.R;
            float from_g = (float)from_color.G;
            float from_b = (float)from_color.B;

            Color to_color = Color.FromHex(to);
            float to_r = (float)to_color.R;
            float to_g = (float)to_color.G;
            float to_b = (float)to_color.B;

            float gr = from_r + ((to_r - from_r) / steps) * step;
            float gg = from_g + ((to_g - from_g) / steps) * step;
            float gb = from_b + ((to_b - from_b) / steps) * step;

            Color color = Color.FromRgba(gr, gg, gb, to_color.A);

            return color;
        }
        protected override void OnDraw(Android.Graphics.Canvas canvas)
        {
            // The base OnDraw is not called, so everything visible is painted here. ShadowFrame
            // supplies its colours as hex strings.
            if (Element == null) return;
            Common.ShadowFrame rootView = (Common.ShadowFrame)Element;

            int shadowsize = (int)DpToPixels(this.Context, rootView.ShadowBorderFor);

            Android.Graphics.Paint paint = new Android.Graphics.Paint(Android.Graphics.PaintFlags.AntiAlias);
            paint.SetStyle(Android.Graphics.Paint.Style.Fill);
            Android.Graphics.Rect r = new Android.Graphics.Rect();
            string color = rootView.ShadowColor;
            canvas.GetClipBounds(r);

            // Draws nested rounded rectangles, each inset 2 px more than the last and each a bit
            // closer to the shadow colour, so later and smaller ones overdraw the earlier ones and
            // leave bands at the edge. For example, a shadow size of 20 px gives i from 1 to 9,
            // insets of 2 to 18 px, and colour fractions from 1/20 to 9/20.
            for (int i = 1; i < shadowsize/2; i++)
            {
                paint.Color = ColorGradient(rootView.BackgroundColor, rootView.ShadowColor, shadowsize, i).ToAndroid();
                canvas.DrawRoundRect(new Android.Graphics.RectF(r.Left + i*2, r.Top + i*2, r.Right - i*2, r.Bottom - i*2), DpToPixels(this.Context, rootView.CornerRadius), DpToPixels(this.Context, rootView.CornerRadius), paint);
            }

            paint.Color = Color.FromHex(rootView.FrameColor).ToAndroid();
            // The frame body is inset by the full shadow size and painted in FrameColor over the
            // middle of the rings.
            canvas.DrawRoundRect(new Android.Graphics.RectF(r.Left+shadowsize, r.Top+shadowsize, r.Right-shadowsize, r.Bottom-shadowsize), DpToPixels(this.Context, rootView.CornerRadius), DpToPixels(this.Context, rootView.CornerRadius), paint);
        }

    }
    public class RTableViewRenderer : TableViewRenderer
    {
        public RTableViewRenderer(Android.Content.Context context) : base(context)
        {
            this.AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TableView> e)
        {
            base.OnElementChanged(e);

            Common.RTableView tv = (Common.RTableView)Element;

            if (tv == null) return;
            if (Control == null) return;

            // When RowDeviderHide is set, list dividers are painted white and footer dividers are
            // switched off.
            if (tv.RowDeviderHide)
            {
                Android.Widget.ListView lv = Control;
                lv.Divider = new Android.Graphics.Drawables.ColorDrawable(Xamarin.Forms.Color.FromHex("FFFFFF").ToAndroid());
                lv.DividerHeight = -1;
                lv.SetFooterDividersEnabled(false);
                lv.SetFooterDividersEnabled(false);
            }

            // Converts the section tv.sect and row tv.ro into a flat list position by adding up
            // the row counts of all earlier sections. For example, sect 2 with sections of 3 and 4
            // rows and ro 1 gives position 8. If anything throws, such as sect being past the end
            // of Root, sect is reset to 0 and no scroll happens.
            tv.gOnScroll += (sender, e1) =>
            {
                try
                {
                    int pos = 0;
                    for (int i=1; i<= tv.sect; i++)
                    {
                        pos += tv.Root[i - 1].Count;
                    }
                    Control.SetSelection(pos + tv.ro);
                }
                catch
                {
                    tv.sect = 0;
                }
            };
            tv.gOnSelected += (sender, e1) =>
            {
                try
                {
                    // gOnSelected and gOnTop write native flat ListView positions back into
                    // tv.sect so shared code can read them. Any failure stores 0.
                    tv.sect = Control.SelectedItemPosition;
                }
                catch
                {
                    tv.sect = 0;
                }
            };
            tv.gOnTop += (sender, e1) =>
            {
                try
                {
                    tv.sect = Control.FirstVisiblePosition;
                }
                catch
                {
                    tv.sect = 0;
                }
            };
            tv.gOnRect += (sender, e1) =>
            {
                // Always reports the same fixed rectangle, whatever the view's actual bounds.
                tv.rc = new Rectangle(0, 50, 0, 0);
            };
        }
    }

    /// <summary>
    /// Table renderer that always hides dividers and reports the visible row range back to the
    /// Common element.
    /// </summary>
    public class TornevioTableViewRenderer : TableViewRenderer
    {
        public TornevioTableViewRenderer(Android.Content.Context context) : base(context)
        {
            this.AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TableView> e)
        {
            base.OnElementChanged(e);

            Common.TornevioTableView tv = (Common.TornevioTableView)Element;

            if (tv == null) return;
            if (Control == null) return;
            Android.Widget.ListView lv = Control;
            lv.Divider = new Android.Graphics.Drawables.ColorDrawable(Xamarin.Forms.Color.FromHex("FFFFFF").ToAndroid());
            lv.DividerHeight = -1;
            lv.SetFooterDividersEnabled(false);
            lv.SetFooterDividersEnabled(false);

            // On every native scroll, the element's first and last visible rows and its row count
            // are refreshed from the ListView. ScrollX and ScrollY are always set to 0, and
            // Scrolled is raised with null arguments.
            lv.ScrollChange += (o, s) =>
            {
                tv.ScrollX = 0;
                tv.ScrollY = 0;
                tv.FirstVisibleRow = lv.FirstVisiblePosition;
                tv.LastVisibleRow = lv.LastVisiblePosition;
                tv.RowCount = lv.Count;
                if(tv.Scrolled != null) tv.Scrolled(tv, null);
            };
        }
    }

    #region "Voice"

    /// <summary>
    /// Adapts Android's speech recogniser callbacks to .NET events. Only results, partial results,
    /// readiness, speech start and end, and errors are forwarded; buffer and generic events are
    /// only logged.
    /// </summary>
    public class RecognitionListener
        : Java.Lang.Object
        , Android.Speech.IRecognitionListener
    {
        public event EventHandler<Android.OS.Bundle> Ready;
        public event Action BeginSpeech;
        public event Action EndSpeech;
        public event EventHandler<string> Recognized;
        public event Action<string> PartialResults;
        public event EventHandler<Android.Speech.SpeechRecognizerError> Error;

        public void OnReadyForSpeech(Android.OS.Bundle @params) { Ready?.Invoke(this, @params); }
        public void OnBeginningOfSpeech() { BeginSpeech?.Invoke(); }
        public void OnEndOfSpeech() { EndSpeech?.Invoke(); }
        public void OnResults(Android.OS.Bundle results)
        {
            Common.PlatformApp.OutputDebugString("SPEECH: OnResults");
            var matches = results.GetStringArrayList(Android.Speech.SpeechRecognizer.ResultsRecognition);
            // Only the first entry of the results list is raised. A missing or empty list raises
            // nothing.
            if ((matches != null) && (matches.Count > 0))
            {
                Recognized?.Invoke(this, matches[0]);
            }
        }
        public void OnError([Android.Runtime.GeneratedEnum] Android.Speech.SpeechRecognizerError error)
        {
            Error?.Invoke(this, error);
        }

        public void OnBufferReceived(byte[] buffer) { Common.PlatformApp.OutputDebugString("SPEECH: OnBufferReceived"); }
        public void OnEvent(int eventType, Android.OS.Bundle @params) { Common.PlatformApp.OutputDebugString("SPEECH: OnEvent"); }
        public void OnPartialResults(Android.OS.Bundle partialResults)
        {
            Common.PlatformApp.OutputDebugString("SPEECH: OnPartialResults");
            // Partial matches are joined, each with a leading space, so [hel, hello] becomes " hel
            // hello". With no matches, the empty string is still raised.
            string sm = "";
            IList<string> matches = partialResults.GetStringArrayList(Android.Speech.SpeechRecognizer.ResultsRecognition);
            if (matches != null) foreach (String result in matches)
            {
                sm = sm + " " + result;
            }
            this.PartialResults?.Invoke(sm);
        }
        public void OnRmsChanged(float rmsdB) { }

        public RecognitionListener() { }
    }

    #endregion
}
