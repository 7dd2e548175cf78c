// Stand-in of Xamarin.Forms.Platform.Android (Forms.Init, FormsAppCompatActivity, the renderer bases, Platform,
// ColorExtensions, FileImageSourceHandler, LayoutExtensions): the members the Android head calls. The renderers
// draw nothing: the screen of the Xamarin.Forms stand-in shows the pages; the renderer that [assembly: ExportRenderer]
// names for a view is made when the screen first shows the view, and the screen's taps and long presses go to the
// native view it listens to. A native view added to a Forms layout is wrapped in a NativeViewWrapper.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using AView = Android.Views.View;
using ABitmap = Android.Graphics.Bitmap;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            Screen.Touches = Platform.Android.Platform.Touches;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        // The app's pages are what the screen shows from now on.
        protected void LoadApplication(Application application)
        {
            Application.Current = application;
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
    }

    // What the platform does with a renderer it makes for a view the screen shows.
    interface IShownRenderer
    {
        AView Touched { get; }
        void SetElement(VisualElement element);
    }

    public abstract class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup, IVisualElementRenderer, IShownRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }
        public AView View => this;
        protected bool AutoPackage { get; set; }
        internal virtual AView TouchedView => this;
        AView IShownRenderer.Touched => TouchedView;

        void IShownRenderer.SetElement(VisualElement element)
        {
            TElement old = Element;
            Element = (TElement)element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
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
        internal override AView TouchedView => Control;

        // The native view is made before the renderer's own OnElementChanged sees it.
        protected override void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
            if (Control == null && e.NewElement != null) Control = (TNativeView)System.Activator.CreateInstance(typeof(TNativeView), Context);
        }
    }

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
    }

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

        protected virtual void OnElementChanged(VisualElementChangedEventArgs e)
        {
        }
    }

    public static class Platform
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Element, IShownRenderer> renderers = new System.Runtime.CompilerServices.ConditionalWeakTable<Element, IShownRenderer>();
        static Dictionary<System.Type, System.Type> exported;

        // The renderer exported for the view's type (or the nearest base type), made and given the view when the screen
        // first shows it; the touches its native view listens to.
        internal static (System.Action tap, System.Action press) Touches(Element e)
        {
            exported ??= System.AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetCustomAttributes<ExportRendererAttribute>()).ToDictionary(x => x.Handler, x => x.Target);
            if (!renderers.TryGetValue(e, out IShownRenderer r))
            {
                System.Type type = e.GetType(), renderer = null;
                while (type != null && !exported.TryGetValue(type, out renderer)) type = type.BaseType;
                r = renderer == null ? null : (IShownRenderer)System.Activator.CreateInstance(renderer, global::Android.App.Application.Context);
                renderers.Add(e, r);
                r?.SetElement((VisualElement)e);
            }
            AView v = r?.Touched;
            return (v != null && v.HasOnClickListeners ? () => v.PerformClick() : (System.Action)null, v != null && v.ListensToLongClick ? () => v.PerformLongClick() : (System.Action)null);
        }

        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            return new DefaultRenderer(context);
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
