// Stand-in of Xamarin.Forms (core): bindable objects, the element tree (Element, VisualElement, View, Layout),
// and the value types (Color, Rectangle, Point, Size, Thickness, LayoutOptions...). Headless: the layout is the bounds
// the code gives (AbsoluteLayout.SetLayoutBounds), a shown page gets the phone's size.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Xamarin.Forms
{
	public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

	public interface IValueConverter
	{
		object Convert(object value, Type targetType, object parameter, CultureInfo culture);
	}

	public sealed class BindableProperty
	{
		public delegate bool ValidateValueDelegate(BindableObject bindable, object value);
		public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);
		public delegate void BindingPropertyChangingDelegate(BindableObject bindable, object oldValue, object newValue);
		public delegate object CoerceValueDelegate(BindableObject bindable, object value);
		public delegate object CreateDefaultValueDelegate(BindableObject bindable);

		internal string PropertyName;
		internal Type ReturnType;
		internal object DefaultValue;
		internal BindingPropertyChangedDelegate Changed;

		public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null, BindingMode defaultBindingMode = BindingMode.OneWay, ValidateValueDelegate validateValue = null, BindingPropertyChangedDelegate propertyChanged = null, BindingPropertyChangingDelegate propertyChanging = null, CoerceValueDelegate coerceValue = null, CreateDefaultValueDelegate defaultValueCreator = null)
		{
			if (defaultValue == null && returnType.IsValueType) defaultValue = Activator.CreateInstance(returnType);
			// Only the name, type, default and propertyChanged delegate are kept; the binding mode
			// and the validate, changing, coerce and default-creator delegates are dropped,
			// whereas Xamarin.Forms throws on a value that fails validation and coerces values.
			return new BindableProperty { PropertyName = propertyName, ReturnType = returnType, DefaultValue = defaultValue, Changed = propertyChanged };
		}
	}

	public abstract class BindableObject : System.ComponentModel.INotifyPropertyChanged
	{
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();
		List<KeyValuePair<BindableProperty, string>> bindings;
		object bindingContext;

		public object GetValue(BindableProperty property)
		{
			return values.TryGetValue(property, out object v) ? v : property.DefaultValue;
		}

		public void SetValue(BindableProperty property, object value)
		{
			object old = GetValue(property);
			values[property] = value;
			if (Equals(old, value)) return;
			property.Changed?.Invoke(this, old, value);
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property.PropertyName));
		}

		internal void AddBinding(BindableProperty property, string path)
		{
			(bindings ??= new List<KeyValuePair<BindableProperty, string>>()).Add(new KeyValuePair<BindableProperty, string>(property, path));
			ApplyBindings();
		}

		// The object the bindings of this element and its children read (set on the root a DataTemplate makes).
		internal object BindingContext
		{
			get => bindingContext ?? (this as Element)?.Parent?.BindingContext;
			set { bindingContext = value; ApplyBindings(); }
		}

		internal virtual void ApplyBindings()
		{
			object context = BindingContext;
			if (bindings == null || context == null) return;
			foreach (var b in bindings)
			{
				var p = context.GetType().GetProperty(b.Value);
				if (p == null) continue;
				object v = p.GetValue(context);
				if (v is string s && b.Key.ReturnType == typeof(ImageSource)) v = (ImageSource)s;
				SetValue(b.Key, v);
			}
		}
	}

	public static class BindableObjectExtensions
	{
		public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null, string stringFormat = null)
		{
			// Mode, converter and string format are ignored, and the path is one property of the
			// context, read once per ApplyBindings; Xamarin.Forms converts and formats the value,
			// follows dotted paths and updates the target on the source's PropertyChanged.
			self.AddBinding(targetProperty, path);
		}
	}

	public abstract class Element : BindableObject
	{
		public string ClassId { get; set; }
		public Guid Id { get; } = Guid.NewGuid();
		public Element Parent { get; internal set; }

		// x:Name scope of a XAML page (set by the XAML loader on the page).
		internal Dictionary<string, object> NameScope;

		// The elements the screen shows under this one, in drawing order.
		internal virtual IEnumerable<Element> VisualChildren => Enumerable.Empty<Element>();

		internal override void ApplyBindings()
		{
			base.ApplyBindings();
			foreach (var c in VisualChildren) c.ApplyBindings();
		}
	}

	public static class NameScopeExtensions
	{
		public static T FindByName<T>(this Element element, string name)
		{
			// A missing name gives default(T) as in Xamarin.Forms, but a value of another type, or
			// no scope on any parent, also gives default(T) here, where Xamarin.Forms throws.
			for (Element e = element; e != null; e = e.Parent)
				if (e.NameScope != null)
					return e.NameScope.TryGetValue(name, out object o) && o is T t ? t : default(T);
			return default(T);
		}
	}

	public class NavigableElement : Element
	{
		INavigation navigation;
		public INavigation Navigation => navigation ??= new NavigationProxy(this);
	}

	public class FocusEventArgs : EventArgs
	{
		public FocusEventArgs(VisualElement visualElement, bool isFocused) { VisualElement = visualElement; IsFocused = isFocused; }
		public VisualElement VisualElement { get; }
		public bool IsFocused { get; }
	}

	public partial class VisualElement : NavigableElement
	{
		double widthRequest = -1, heightRequest = -1;
		internal Rectangle? LayoutBounds;
		internal readonly Dictionary<string, Action> Animations = new Dictionary<string, Action>();

		public Color BackgroundColor { get; set; } = Color.Default;
		public Rectangle Bounds { get; private set; } = new Rectangle(0, 0, -1, -1);
		public double X => Bounds.X;
		public double Y => Bounds.Y;
		public double Width => Bounds.Width;
		public double Height => Bounds.Height;
		public double WidthRequest { get => widthRequest; set { widthRequest = value; ApplyLayoutBounds(); } }
		public double HeightRequest { get => heightRequest; set { heightRequest = value; ApplyLayoutBounds(); } }
		/// <summary>
		/// These are plain properties here: changing them raises no PropertyChanged and does not
		/// affect layout or input, unlike the bindable properties of Xamarin.Forms.
		/// </summary>
		public bool IsEnabled { get; set; } = true;
		public bool IsVisible { get; set; } = true;
		public bool IsFocused { get; private set; }
		public double Opacity { get; set; } = 1;
		public double Rotation { get; set; }
		public double Scale { get; set; } = 1;
		public double TranslationX { get; set; }
		public double TranslationY { get; set; }

		public event EventHandler SizeChanged;
		public event EventHandler<FocusEventArgs> Focused;
		public event EventHandler<FocusEventArgs> Unfocused;

		public bool Focus()
		{
			if (!IsFocused)
			{
				// Focus always succeeds here and leaves any other focused element focused, so
				// several can be focused at once; in Xamarin.Forms the platform decides, and focus
				// leaves the previous view.
				IsFocused = true;
				Focused?.Invoke(this, new FocusEventArgs(this, true));
			}
			return true;
		}

		public void Unfocus()
		{
			if (!IsFocused) return;
			IsFocused = false;
			Unfocused?.Invoke(this, new FocusEventArgs(this, false));
		}

		// Gives the element its place; a new size raises SizeChanged and lays out the children.
		internal void Layout(Rectangle bounds)
		{
			bool resized = bounds.Width != Bounds.Width || bounds.Height != Bounds.Height;
			Bounds = bounds;
			if (!resized) return;
			LayoutChildren();
			SizeChanged?.Invoke(this, EventArgs.Empty);
		}

		internal virtual void LayoutChildren() { }

		// AbsoluteLayout bounds: a width or height below 0 takes the requested size.
		internal void ApplyLayoutBounds()
		{
			if (LayoutBounds == null) return;
			Rectangle r = LayoutBounds.Value;
			// Bounds (10, 20, -1, -1) with WidthRequest 50 and no height request give (10, 20, 50,
			// -1): the unset height stays -1, where Xamarin.Forms measures the view for auto size.
			Layout(new Rectangle(r.X, r.Y, r.Width >= 0 ? r.Width : widthRequest, r.Height >= 0 ? r.Height : heightRequest));
		}
	}

	public interface IGestureRecognizer { }

	public class View : VisualElement
	{
		public IList<IGestureRecognizer> GestureRecognizers { get; } = new List<IGestureRecognizer>();
		public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Fill;
		public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Fill;
		public Thickness Margin { get; set; }
	}

	// A list whose items get this element as Parent.
	internal class ElementList<T> : Collection<T> where T : Element
	{
		readonly Element owner;
		public ElementList(Element owner) { this.owner = owner; }
		// As in Xamarin.Forms, a child that is there already is not added again.
		protected override void InsertItem(int index, T item) { if (Contains(item)) return; base.InsertItem(index, item); Adopt(item); }
		protected override void SetItem(int index, T item) { Disown(this[index]); base.SetItem(index, item); Adopt(item); }
		protected override void RemoveItem(int index) { Disown(this[index]); base.RemoveItem(index); }
		protected override void ClearItems() { foreach (var i in this) Disown(i); base.ClearItems(); }
		protected virtual void Adopt(T item) { item.Parent = owner; (item as VisualElement)?.ApplyLayoutBounds(); item.ApplyBindings(); }
		void Disown(T item) { if (item.Parent == owner) item.Parent = null; }
	}

	public abstract class Layout : View
	{
		public bool IsClippedToBounds { get; set; }
		public Thickness Padding { get; set; }

		public void LowerChild(View view)
		{
			// Remove and Insert pass the view through Disown and Adopt, so its Parent is briefly
			// null and its layout bounds and bindings are applied again; Xamarin.Forms moves it
			// within the list instead.
			if (this is Layout<View> l && l.Children.Remove(view)) l.Children.Insert(0, view);
		}
	}

	public abstract partial class Layout<T> : Layout where T : View
	{
		public IList<T> Children { get; }
		protected Layout() { Children = CreateChildren(); }
		internal virtual IList<T> CreateChildren() => new ElementList<T>(this);
		internal override IEnumerable<Element> VisualChildren => Children;
	}

	[Flags]
	public enum AbsoluteLayoutFlags { None = 0 }

	public class AbsoluteLayout : Layout<View>
	{
		public interface IAbsoluteList<T> : IList<T> where T : View
		{
			void Add(View view, Point position);
			void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None);
		}

		class AbsoluteList : ElementList<View>, IAbsoluteList<View>
		{
			public AbsoluteList(Element owner) : base(owner) { }
			public void Add(View view, Point position) { SetLayoutBounds(view, new Rectangle(position.X, position.Y, -1, -1)); Add(view); }
			public void Add(View view, Rectangle bounds, AbsoluteLayoutFlags flags = AbsoluteLayoutFlags.None) { SetLayoutBounds(view, bounds); Add(view); }
		}

		public new IAbsoluteList<View> Children => (IAbsoluteList<View>)base.Children;
		internal override IList<View> CreateChildren() => new AbsoluteList(this);

		public static void SetLayoutBounds(BindableObject bindable, Rectangle bounds)
		{
			if (bindable is VisualElement v)
			{
				v.LayoutBounds = bounds;
				v.ApplyLayoutBounds();
			}
		}
	}

	public enum StackOrientation { Vertical, Horizontal }

	/// <summary>
	/// Nothing lays out the children of a StackLayout or Grid here; they keep whatever bounds they
	/// were given, and nothing here reads the Grid's row and column definitions.
	/// </summary>
	public class StackLayout : Layout<View>
	{
		public StackOrientation Orientation { get; set; }
	}

	public enum GridUnitType { Absolute, Star, Auto }

	public struct GridLength
	{
		public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
		public double Value { get; }
		public GridUnitType GridUnitType { get; }
	}

	public sealed class ColumnDefinition : BindableObject { public GridLength Width { get; set; } }
	public sealed class RowDefinition : BindableObject { public GridLength Height { get; set; } }

	public class DefinitionCollection<T> : List<T> { }
	public sealed class ColumnDefinitionCollection : DefinitionCollection<ColumnDefinition> { }
	public sealed class RowDefinitionCollection : DefinitionCollection<RowDefinition> { }

	public class Grid : Layout<View>
	{
		public interface IGridList<T> : IList<T> where T : View
		{
			void Add(View view, int left, int top);
		}

		class GridList : ElementList<View>, IGridList<View>
		{
			public GridList(Element owner) : base(owner) { }
			/// <summary>
			/// Left and top are dropped here, while Xamarin.Forms sets the view's column and row
			/// from them.
			/// </summary>
			public void Add(View view, int left, int top) { Add(view); }
		}

		public new IGridList<View> Children => (IGridList<View>)base.Children;
		internal override IList<View> CreateChildren() => new GridList(this);
		public ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection();
		public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();
	}

	public enum ScrollOrientation { Vertical, Horizontal, Both, Neither }

	public class ScrolledEventArgs : EventArgs
	{
		public ScrolledEventArgs(double x, double y) { ScrollX = x; ScrollY = y; }
		public double ScrollX { get; }
		public double ScrollY { get; }
	}

	public class ScrollView : Layout
	{
		View content;
		public View Content
		{
			get => content;
			set { if (content != null) content.Parent = null; content = value; if (value != null) { value.Parent = this; LayoutChildren(); } }
		}
		public ScrollOrientation Orientation { get; set; }
		public double ScrollX { get; private set; }
		public double ScrollY { get; private set; }
		public Size ContentSize => content == null ? new Size(0, 0) : new Size(content.Width, content.Height);
		public event EventHandler<ScrolledEventArgs> Scrolled;

		public System.Threading.Tasks.Task ScrollToAsync(double x, double y, bool animated)
		{
			// The animated flag is ignored and the offsets are taken at once, with no limit to the
			// content size, while in Xamarin.Forms the platform view scrolls.
			ScrollX = x;
			ScrollY = y;
			Scrolled?.Invoke(this, new ScrolledEventArgs(x, y));
			return System.Threading.Tasks.Task.CompletedTask;
		}

		internal override void LayoutChildren()
		{
			if (content != null && content.LayoutBounds == null && Width >= 0)
				content.Layout(new Rectangle(0, 0, content.WidthRequest >= 0 ? content.WidthRequest : Width, content.HeightRequest >= 0 ? content.HeightRequest : Height));
		}

		internal override IEnumerable<Element> VisualChildren => content == null ? Enumerable.Empty<Element>() : new Element[] { content };
	}

	public abstract class TemplatedView : Layout { }

	public class ContentView : TemplatedView
	{
		View content;
		public View Content
		{
			get => content;
			// Here, as in ScrollView, setting the content does not apply its bindings, so it reads
			// a context that is already set only when bindings are next applied from above;
			// Xamarin.Forms passes the context on at once.
			set { if (content != null) content.Parent = null; content = value; if (value != null) { value.Parent = this; LayoutChildren(); } }
		}

		internal override void LayoutChildren()
		{
			if (content != null && content.LayoutBounds == null && Width >= 0) content.Layout(new Rectangle(0, 0, Width, Height));
		}

		internal override IEnumerable<Element> VisualChildren => content == null ? Enumerable.Empty<Element>() : new Element[] { content };
	}

	public partial struct Color
	{
		readonly bool isDefault;
		Color(double r, double g, double b, double a, bool isDefault) { R = r; G = g; B = b; A = a; this.isDefault = isDefault; }
		public Color(double r, double g, double b, double a) : this(Clamp(r), Clamp(g), Clamp(b), Clamp(a), false) { }

		public double R { get; }
		public double G { get; }
		public double B { get; }
		public double A { get; }

		static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

		public static Color Default => new Color(-1, -1, -1, -1, true);

		public static Color FromRgba(double r, double g, double b, double a) => new Color(r, g, b, a);
		public static Color FromRgba(int r, int g, int b, int a) => new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
		public static Color FromRgb(int r, int g, int b) => FromRgba(r, g, b, 255);

		// "RGB", "ARGB", "RRGGBB" or "AARRGGBB", with or without '#'.
		public static Color FromHex(string hex)
		{
			hex = (hex ?? "").Trim().TrimStart('#');
			if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
			if (hex.Length == 6) hex = "FF" + hex;
			if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return Default;
			return FromRgba((int)(v >> 16 & 255), (int)(v >> 8 & 255), (int)(v & 255), (int)(v >> 24));
		}

		public static readonly Color Transparent = FromRgba(255, 255, 255, 0);
		public static readonly Color White = FromRgb(255, 255, 255);
		public static readonly Color Black = FromRgb(0, 0, 0);
		public static readonly Color Gray = FromRgb(128, 128, 128);
		public static readonly Color LightGray = FromRgb(211, 211, 211);
		public static readonly Color Silver = FromRgb(192, 192, 192);

		public static bool operator ==(Color a, Color b) => a.Equals(b);
		public static bool operator !=(Color a, Color b) => !a.Equals(b);
		public override bool Equals(object obj) => obj is Color c && c.isDefault == isDefault && c.R == R && c.G == G && c.B == B && c.A == A;
		public override int GetHashCode() => HashCode.Combine(R, G, B, A, isDefault);

		public string ToHex() => isDefault ? "Default" : "#" + ((int)Math.Round(A * 255)).ToString("X2") + ((int)Math.Round(R * 255)).ToString("X2") + ((int)Math.Round(G * 255)).ToString("X2") + ((int)Math.Round(B * 255)).ToString("X2");
		public override string ToString() => ToHex();

		public static implicit operator System.Drawing.Color(Color color) =>
			color.isDefault ? System.Drawing.Color.Empty : System.Drawing.Color.FromArgb((int)(color.A * 255), (int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255));
	}

	public partial struct Point
	{
		public Point(double x, double y) { X = x; Y = y; }
		public double X { get; set; }
		public double Y { get; set; }
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X={0} Y={1}}}", X, Y);
	}

	public partial struct Size
	{
		public Size(double width, double height) { Width = width; Height = height; }
		public double Width { get; set; }
		public double Height { get; set; }
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{Width={0} Height={1}}}", Width, Height);
	}

	public partial struct Rectangle
	{
		public Rectangle(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
		public Rectangle(Point loc, Size sz) : this(loc.X, loc.Y, sz.Width, sz.Height) { }
		public double X { get; set; }
		public double Y { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
		public double Left => X;
		public double Top { get => Y; set => Y = value; }
		public double Right => X + Width;
		public double Bottom => Y + Height;
		public Point Location => new Point(X, Y);
		public Size Size => new Size(Width, Height);
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{{X={0} Y={1} Width={2} Height={3}}}", X, Y, Width, Height);
	}

	public struct Thickness
	{
		public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
		public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
		public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
		public double Left { get; set; }
		public double Top { get; set; }
		public double Right { get; set; }
		public double Bottom { get; set; }
	}

	public enum LayoutAlignment { Start, Center, End, Fill }

	public struct LayoutOptions
	{
		public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }
		public LayoutAlignment Alignment { get; set; }
		public bool Expands { get; set; }
		public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
		public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
		public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
		public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
		public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
		public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
		public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
		public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
	}

	public sealed class Easing
	{
		/// <summary>
		/// Neither easing carries a curve here, while an Easing in Xamarin.Forms wraps a function
		/// from time to progress.
		/// </summary>
		public static readonly Easing Linear = new Easing();
		public static readonly Easing CubicInOut = new Easing();
	}
}
