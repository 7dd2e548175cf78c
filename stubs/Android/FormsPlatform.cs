// Stand-in of Xamarin.Forms.Platform.Android (Forms.Init, FormsAppCompatActivity, the renderer bases, Platform,
// ColorExtensions, FileImageSourceHandler, LayoutExtensions): the members the Android head calls. The renderers
// draw nothing: the screen of the Xamarin.Forms stand-in shows the pages. A native view added to a Forms layout
// is wrapped in a NativeViewWrapper. The renderers the head exports ([assembly: ExportRenderer]) are made for their
// elements as the screen shows them, and a tap there clicks their native view.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using AView = Android.Views.View;
using ABitmap = Android.Graphics.Bitmap;

namespace Xamarin.Forms
{
    public static class Forms
    {
        // The renderers the app's head exports, by the element type they render.
        internal static readonly Dictionary<Type, Type> Renderers = new Dictionary<Type, Type>();

        public static void Init(Context activity, Bundle bundle)
        {
            foreach (ExportRendererAttribute a in activity.GetType().Assembly.GetCustomAttributes<ExportRendererAttribute>())
                Renderers[a.Handler] = a.Target;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : Attribute
    {
        public ExportRendererAttribute(Type handler, Type target)
        {
            Handler = handler;
            Target = target;
        }

        public Type Handler { get; }
        public Type Target { get; }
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
            Screen.NativeClick = Platform.NativeClick;
            Screen.NativeScroll = Platform.NativeScroll;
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

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        public void SetElement(VisualElement element)
        {
            TElement old = Element;
            Element = (TElement)element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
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
            if (Control == null) SetNativeControl(new global::Android.Widget.TextView(Context));
            base.OnElementChanged(e);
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

        protected override void OnElementChanged(ElementChangedEventArgs<TableView> e)
        {
            if (Control == null) SetNativeControl(new global::Android.Widget.ListView(Context));
            base.OnElementChanged(e);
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

        public void SetElement(VisualElement element)
        {
            VisualElement old = Element;
            Element = element;
            OnElementChanged(new VisualElementChangedEventArgs(old, element));
        }
    }

    public static class Platform
    {
        static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> shown = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            Type type = element.GetType();
            while (type != null && !Forms.Renderers.ContainsKey(type)) type = type.BaseType;
            IVisualElementRenderer r = type == null ? new DefaultRenderer(context) : (IVisualElementRenderer)Activator.CreateInstance(Forms.Renderers[type], context);
            r.SetElement(element);
            return r;
        }

        // The native view of an element with an exported renderer, made as the element is first shown; else null.
        static AView NativeView(Element element)
        {
            if (!(element is VisualElement v) || !Forms.Renderers.Keys.Any(t => t.IsInstanceOfType(v))) return null;
            AView view = shown.GetValue(v, x => CreateRendererWithContext(x, global::Android.App.Application.Context)).View;
            while (!view.HasOnClickListeners && !(view is global::Android.Widget.ListView) && view is global::Android.Views.ViewGroup g && g.ChildCount > 0) view = g.GetChildAt(0);
            return view;
        }

        // A tap there: the click of the native view, if it listens.
        internal static Action NativeClick(Element element) => NativeView(element) is AView view && view.HasOnClickListeners ? () => view.PerformClick() : (Action)null;

        // A swipe there: a native list scrolls one screen further.
        internal static Action NativeScroll(Element element) =>
            NativeView(element) is global::Android.Widget.ListView list ? () => list.ScrollListBy(Screen.Height) : (Action)null;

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
