// Stand-in of Xamarin.Forms.Platform.Android (Forms.Init, FormsAppCompatActivity, the renderer bases, Platform,
// ColorExtensions, FileImageSourceHandler, LayoutExtensions): the members the Android head calls. The renderers
// draw nothing: the screen of the Xamarin.Forms stand-in shows the pages. A native view added to a Forms layout
// is wrapped in a NativeViewWrapper.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using AView = Android.Views.View;
using ABitmap = Android.Graphics.Bitmap;

namespace Xamarin.Forms
{
    public static class Forms
    {
        // The renderers the app exports stand for their views, made as a page is shown or a view first tapped: a tap on the
        // screen is a click on the renderer's native view.
        public static void Init(Context activity, Bundle bundle)
        {
            var exported = System.AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetCustomAttributes<ExportRendererAttribute>()).ToList();
            var renderers = new ConditionalWeakTable<Element, Platform.Android.IVisualElementRenderer>();
            System.Func<Element, Platform.Android.IVisualElementRenderer> renderer = e =>
            {
                ExportRendererAttribute x = exported.FirstOrDefault(r => r.Handler == e.GetType());
                return x == null ? null : renderers.GetValue(e, el => Platform.Android.Platform.CreateRenderer((VisualElement)el, x.Target, activity));
            };
            Screen.NativeView = e => renderer(e);
            Screen.NativeClick = e =>
            {
                AView view = renderer(e) is Platform.Android.IVisualElementRenderer r ? Listening(r.View, v => v.HasOnClickListeners) : null;
                return view != null ? () => view.PerformClick() : null;
            };
            Screen.NativeLongClick = e =>
            {
                AView view = renderer(e) is Platform.Android.IVisualElementRenderer r ? Listening(r.View, v => v.ListensToLongClick) : null;
                return view != null ? () => view.PerformLongClick() : null;
            };
            // A finger drawn along the points (screen pixels, density 1): down at the first, moves, up at the last.
            Screen.NativeDrag = e =>
            {
                AView view = renderer(e) is Platform.Android.IVisualElementRenderer r ? Listening(r.View, v => v.ListensToTouch) : null;
                if (view == null) return null;
                return points =>
                {
                    for (int i = 0; i < points.Count; i++)
                        view.PerformTouch(i == 0 ? global::Android.Views.MotionEventActions.Down : global::Android.Views.MotionEventActions.Move, points[i].X, points[i].Y);
                    view.PerformTouch(global::Android.Views.MotionEventActions.Up, points[points.Count - 1].X, points[points.Count - 1].Y);
                };
            };
            // A swipe on a native list: it scrolls one screen further.
            Screen.NativeScroll = e =>
            {
                var list = renderer(e) is Platform.Android.IVisualElementRenderer r ? Listening(r.View, v => v is global::Android.Widget.ListView) as global::Android.Widget.ListView : null;
                return list != null ? () => list.ScrollListBy(Screen.Height) : null;
            };
        }

        // The view a touch on it reaches that listens to it: the innermost one.
        static AView Listening(AView v, System.Func<AView, bool> listens)
        {
            var g = v as global::Android.Views.ViewGroup;
            AView inner = g == null ? null : Enumerable.Range(0, g.ChildCount).Select(i => Listening(g.GetChildAt(i), listens)).FirstOrDefault(c => c != null);
            return inner ?? (listens(v) ? v : null);
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        // The app's pages are what the screen shows from now on. Leaving the app (the activity finishing) sends it to
        // sleep: Forms then keeps its Properties.
        protected void LoadApplication(Application application)
        {
            Application.Current = application;
            Finished += (s, e) => application.SavePropertiesAsync();
        }

        // Back goes down the modal and navigation stacks; at the first page the activity finishes.
        public override void OnBackPressed()
        {
            INavigation nav = Application.Current?.MainPage?.Navigation;
            if (nav != null && (nav.ModalStack.Count > 0 || nav.NavigationStack.Count > 1))
            {
                Screen.GoBack();
                return;
            }
            base.OnBackPressed();
        }
    }

    public class ElementChangedEventArgs<TElement> : System.EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class VisualElementChangedEventArgs : ElementChangedEventArgs<VisualElement>
    {
        public VisualElementChangedEventArgs(VisualElement oldElement, VisualElement newElement) : base(oldElement, newElement)
        {
        }
    }

    public interface IVisualElementRenderer
    {
        AView View { get; }
        void SetElement(VisualElement element);
    }

    public abstract class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }
        public AView View => this;
        protected bool AutoPackage { get; set; }

        public void SetElement(VisualElement element)
        {
            Element = (TElement)element;
            // OldElement is always null here, even when one element replaces another; Forms passes
            // the previous element.
            OnElementChanged(new ElementChangedEventArgs<TElement>(null, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
            AddView(control);
        }
    }

    /// <summary>
    /// No native WebView is made in this stub, so Control stays null; the Forms renderer creates
    /// one when its element is set.
    /// </summary>
    public class WebViewRenderer : ViewRenderer<WebView, global::Android.Webkit.WebView>
    {
        public WebViewRenderer(Context context) : base(context)
        {
        }
    }

    public class LabelRenderer : ViewRenderer<Label, global::Android.Widget.TextView>
    {
        public LabelRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            if (Control == null && e.NewElement != null) SetNativeControl(new global::Android.Widget.TextView(Context));
        }
    }

    /// <summary>
    /// As with WebViewRenderer, no EditText is made here and Control stays null, whereas the Forms
    /// renderer creates its native control when the element arrives.
    /// </summary>
    public class EntryRenderer : ViewRenderer<Entry, global::Android.Widget.EditText>
    {
        public EntryRenderer(Context context) : base(context)
        {
        }
    }

    public class TableViewRenderer : ViewRenderer<TableView, global::Android.Widget.ListView>
    {
        public TableViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TableView> e)
        {
            if (Control == null && e.NewElement != null) SetNativeControl(new global::Android.Widget.ListView(Context));
        }
    }

    public class FrameRenderer : VisualElementRenderer<Frame>
    {
        public FrameRenderer(Context context) : base(context)
        {
        }
    }

    public class ScrollViewRenderer : global::Android.Views.ViewGroup, IVisualElementRenderer
    {
        public ScrollViewRenderer(Context context) : base(context)
        {
        }

        public VisualElement Element { get; private set; }
        public AView View => this;

        public void SetElement(VisualElement element)
        {
            Element = element;
            OnElementChanged(new VisualElementChangedEventArgs(null, element));
        }

        protected virtual void OnElementChanged(VisualElementChangedEventArgs e)
        {
        }
    }

    public static class Platform
    {
        /// <summary>
        /// Whatever the element, this stub returns a blank renderer with no element set. Forms
        /// picks the renderer registered for the element's type and attaches the element to it.
        /// </summary>
        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            return new DefaultRenderer(context);
        }

        // The exported renderer of the element, attached to it.
        internal static IVisualElementRenderer CreateRenderer(VisualElement element, System.Type renderer, Context context)
        {
            var r = (IVisualElementRenderer)System.Activator.CreateInstance(renderer, context);
            r.SetElement(element);
            return r;
        }

        class DefaultRenderer : VisualElementRenderer<VisualElement>
        {
            public DefaultRenderer(Context context) : base(context)
            {
            }
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color color)
        {
            return global::Android.Graphics.Color.Argb((int)(color.A * 255), (int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255));
        }
    }

    // The picture of a file image source, when the file is there; null otherwise, as for a missing drawable.
    public sealed class FileImageSourceHandler
    {
        public Task<ABitmap> LoadImageAsync(ImageSource imagesource, Context context)
        {
            string file = (imagesource as FileImageSource)?.File;
            if (file == null || !File.Exists(file))
            {
                return Task.FromResult<ABitmap>(null);
            }
            byte[] data = File.ReadAllBytes(file);
            return Task.FromResult(global::Android.Graphics.BitmapFactory.DecodeByteArray(data, 0, data.Length));
        }
    }

    public class NativeViewWrapper : View
    {
        public NativeViewWrapper(AView nativeView)
        {
            NativeView = nativeView;
        }

        public AView NativeView { get; }
    }

    public static class LayoutExtensions
    {
        public static void Add(this IList<View> children, AView view)
        {
            children.Add(new NativeViewWrapper(view));
        }
    }
}
