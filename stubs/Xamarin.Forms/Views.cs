// Stand-in of Xamarin.Forms (views): Label, Image, Button, Entry, Frame, WebView, CarouselView, TableView and its
// cells, menu items and gesture recognizers, as plain properties and events. Nothing is drawn: the screen prints them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
	public enum TextAlignment { Start, Center, End }
	public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
	public enum NamedSize { Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption }
	public enum LineBreakMode { NoWrap, WordWrap, CharacterWrap, HeadTruncation, TailTruncation, MiddleTruncation }
	public enum TextType { Text, Html }
	public enum Aspect { AspectFit, AspectFill, Fill }
	public enum ScrollBarVisibility { Default, Always, Never }
	public enum GestureStatus { Started, Running, Completed, Canceled }
	public enum TableIntent { Menu, Settings, Form, Data }
	public enum WebNavigationResult { Success, Cancel, Timeout, Failure }
	public enum WebNavigationEvent { Back, Forward, NewPage, Refresh }

	public class Span : BindableObject
	{
		public string Text { get; set; }
		public FontAttributes FontAttributes { get; set; }
	}

	public class FormattedString
	{
		public IList<Span> Spans { get; } = new List<Span>();
		public override string ToString() => string.Concat(Spans.Select(s => s.Text));
	}

	public partial class Label : View
	{
		public string Text { get; set; }
		public Color TextColor { get; set; } = Color.Default;
		public double FontSize { get; set; } = Device.GetNamedSize(NamedSize.Default, typeof(Label));
		public FontAttributes FontAttributes { get; set; }
		public TextAlignment HorizontalTextAlignment { get; set; }
		public TextAlignment VerticalTextAlignment { get; set; }
		public LineBreakMode LineBreakMode { get; set; } = LineBreakMode.WordWrap;
		public TextType TextType { get; set; }
		public Thickness Padding { get; set; }
		public FormattedString FormattedText { get; set; }
	}

	public abstract class ImageSource : Element
	{
		public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = token => Task.FromResult(stream()) };
		public static FileImageSource FromFile(string file) => new FileImageSource { File = file };
		/// <summary>
		/// Every non-null string becomes a FileImageSource here, even an absolute http address;
		/// Xamarin.Forms turns an absolute non-file URI into a UriImageSource and only other
		/// strings into a file source.
		/// </summary>
		public static implicit operator ImageSource(string source) => source == null ? null : FromFile(source);
	}

	public sealed class FileImageSource : ImageSource
	{
		public string File { get; set; }
		public override string ToString() => "File: " + File;
	}

	public class StreamImageSource : ImageSource
	{
		public virtual Func<CancellationToken, Task<Stream>> Stream { get; set; }
	}

	public class Image : View
	{
		public static readonly BindableProperty SourceProperty = BindableProperty.Create("Source", typeof(ImageSource), typeof(Image));
		public ImageSource Source { get => (ImageSource)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
		public Aspect Aspect { get; set; }
	}

	public class Button : View
	{
		public string Text { get; set; }
		public Color TextColor { get; set; } = Color.Default;
		public double FontSize { get; set; } = Device.GetNamedSize(NamedSize.Default, typeof(Button));
		public event EventHandler Clicked;
		public void SendClicked() { if (IsEnabled) Clicked?.Invoke(this, EventArgs.Empty); }
	}

	public class TextChangedEventArgs : EventArgs
	{
		public TextChangedEventArgs(string oldTextValue, string newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
		public string OldTextValue { get; }
		public string NewTextValue { get; }
	}

	public class Keyboard
	{
		readonly string name;
		Keyboard(string name) { this.name = name; }
		public static Keyboard Default { get; } = new Keyboard("Default");
		public static Keyboard Email { get; } = new Keyboard("Email");
		public static Keyboard Numeric { get; } = new Keyboard("Numeric");
		public static Keyboard Telephone { get; } = new Keyboard("Telephone");
		public static Keyboard Text { get; } = new Keyboard("Text");
		public override string ToString() => name;
	}

	public class InputView : View
	{
		string text;
		public string Text
		{
			get => text;
			set
			{
				if (text == value) return;
				string old = text;
				text = value;
				TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
			}
		}
		public string Placeholder { get; set; }
		public Color PlaceholderColor { get; set; } = Color.Default;
		public Color TextColor { get; set; } = Color.Default;
		public Keyboard Keyboard { get; set; } = Keyboard.Default;
		public event EventHandler<TextChangedEventArgs> TextChanged;
	}

	public class Entry : InputView
	{
		public FontAttributes FontAttributes { get; set; }
		public double FontSize { get; set; } = Device.GetNamedSize(NamedSize.Default, typeof(Entry));
		public TextAlignment HorizontalTextAlignment { get; set; }
		public event EventHandler Completed;
		internal void SendCompleted() => Completed?.Invoke(this, EventArgs.Empty);
	}

	public class Frame : ContentView
	{
		public Color BorderColor { get; set; } = Color.Default;
		public float CornerRadius { get; set; } = -1;
		public bool HasShadow { get; set; } = true;
	}

	public class BoxView : View
	{
		public Color Color { get; set; } = Color.Default;
	}

	public class ActivityIndicator : View
	{
		public Color Color { get; set; } = Color.Default;
		public bool IsRunning { get; set; }
	}

	public abstract class WebViewSource : BindableObject
	{
		public static implicit operator WebViewSource(string url) => new UrlWebViewSource { Url = url };
	}

	public class UrlWebViewSource : WebViewSource
	{
		public string Url { get; set; }
	}

	public class HtmlWebViewSource : WebViewSource
	{
		public string Html { get; set; }
	}

	public class WebNavigationEventArgs : EventArgs
	{
		protected WebNavigationEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url) { NavigationEvent = navigationEvent; Source = source; Url = url; }
		public WebNavigationEvent NavigationEvent { get; }
		public WebViewSource Source { get; }
		public string Url { get; }
	}

	public class WebNavigatingEventArgs : WebNavigationEventArgs
	{
		public WebNavigatingEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url) : base(navigationEvent, source, url) { }
		public bool Cancel { get; set; }
	}

	public class WebNavigatedEventArgs : WebNavigationEventArgs
	{
		public WebNavigatedEventArgs(WebNavigationEvent navigationEvent, WebViewSource source, string url, WebNavigationResult result) : base(navigationEvent, source, url) { Result = result; }
		public WebNavigationResult Result { get; }
	}

	// No page is drawn: a source set (or an address the screen types in) is announced by Navigating and, unless
	// cancelled, Navigated, as a browser does when it loads it; an http(s) page is fetched only to follow its redirect.
	// A form the user fills in and sends
	// (the screen's "type N name=value&...") is fetched: the page's first form (of the page the last sending answered
	// with, else of the address shown) gets the values and is sent; a redirect is then navigated to, any other answer
	// is the page shown at the form's address, its text on the screen.
	public class WebView : View
	{
		WebViewSource source;
		public WebViewSource Source { get => source; set { source = value; Device.BeginInvokeOnMainThread(() => NavigateTo(value)); } }
		public event EventHandler<WebNavigatingEventArgs> Navigating;
		public event EventHandler<WebNavigatedEventArgs> Navigated;
		internal string Url { get; private set; }
		internal string Text { get; private set; }
		string page;

		/// <summary>
		/// Always gives null in this stub and runs no script, unlike Xamarin.Forms, whose WebView
		/// runs the script in the loaded page and gives back its result as a string.
		/// </summary>
		public Task<string> EvaluateJavaScriptAsync(string script) => Task.FromResult<string>(null);

		internal void NavigateTo(WebViewSource to)
		{
			string url = (to as UrlWebViewSource)?.Url;
			var ing = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, to, url);
			Navigating?.Invoke(this, ing);
			if (ing.Cancel) return;
			Url = url ?? "(html)";
			page = Text = null;
			Navigated?.Invoke(this, new WebNavigatedEventArgs(WebNavigationEvent.NewPage, to, url, WebNavigationResult.Success));
			if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme.StartsWith("http")) Follow(url, uri);
		}

		// An http(s) page is fetched only to follow the redirect it may answer with (a payment page ending at the app's
		// finish address), which is announced in turn.
		async void Follow(string url, Uri uri)
		{
			using (var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) })
			{
				Uri next;
				try
				{
					var answer = await http.GetAsync(uri, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
					next = (int)answer.StatusCode / 100 == 3 && answer.Headers.Location != null ? new Uri(uri, answer.Headers.Location) : null;
				}
				catch (Exception e) when (e is System.Net.Http.HttpRequestException || e is TaskCanceledException) { return; }   // the page can't be had: the browser shows its error
				if (next != null && Url == url) NavigateTo(new UrlWebViewSource { Url = next.AbsoluteUri });
			}
		}

		internal async void Submit(string values)
		{
			using (var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }))
			{
				Uri at = new Uri(Url);
				string html = page ?? await http.GetStringAsync(at);
				Func<string, string, string> attr = (tag, name) =>
					System.Net.WebUtility.HtmlDecode(Regex.Match(tag, "\\b" + name + "=\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value);
				Match form = Regex.Match(html, "(<form[^>]*>)(.*?)</form>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				var fields = new Dictionary<string, string>();
				foreach (Match input in Regex.Matches(form.Groups[2].Value, "<input[^>]*>", RegexOptions.IgnoreCase))
					fields[attr(input.Value, "name")] = attr(input.Value, "value");
				foreach (string[] v in values.Split('&').Select(v => v.Split(new[] { '=' }, 2)))
					fields[v[0]] = Uri.UnescapeDataString(v.Length > 1 ? v[1] : "");
				Uri action = new Uri(at, attr(form.Groups[1].Value, "action"));
				var answer = await http.PostAsync(action, new System.Net.Http.FormUrlEncodedContent(fields));
				string location = answer.Headers.Location?.OriginalString;
				if (location != null)
				{
					NavigateTo(Uri.IsWellFormedUriString(location, UriKind.Absolute) ? location : new Uri(action, location).ToString());
					return;
				}
				page = await answer.Content.ReadAsStringAsync();
				Url = action.ToString();
				Text = Regex.Replace(System.Net.WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(page, "<(head|script|style).*?</\\1>", "", RegexOptions.Singleline), "<[^>]*>", " ")), "\\s+", " ").Trim();
				Navigated?.Invoke(this, new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = Url }, Url, WebNavigationResult.Success));
			}
		}
	}

	public abstract class ElementTemplate
	{
		internal Func<object> LoadTemplate;
	}

	public class DataTemplate : ElementTemplate
	{
		public DataTemplate(Func<object> loadTemplate) { LoadTemplate = loadTemplate; }
	}

	public abstract class ItemsView : View
	{
		public IEnumerable ItemsSource { get; set; }
		public DataTemplate ItemTemplate { get; set; }
		public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
		public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
	}

	// Shows the item at Position, made from ItemTemplate with the item as its binding context.
	public class CarouselView : ItemsView
	{
		object shownItem;
		View shown;
		public int Position { get; set; }
		public IndicatorView IndicatorView { get; set; }

		internal override IEnumerable<Element> VisualChildren
		{
			get
			{
				object item = ItemsSource?.Cast<object>().ElementAtOrDefault(Position);
				if (item == null || ItemTemplate == null) return Enumerable.Empty<Element>();
				if (!ReferenceEquals(item, shownItem))
				{
					shownItem = item;
					shown = ItemTemplate.LoadTemplate() as View;
					if (shown != null)
					{
						shown.Parent = this;
						shown.BindingContext = item;
						shown.Layout(new Rectangle(0, 0, Width, Height));
					}
				}
				return shown == null ? Enumerable.Empty<Element>() : new Element[] { shown };
			}
		}
	}

	public class IndicatorView : TemplatedView
	{
		public int Position { get; set; }
		public int Count { get; set; }
		public Color IndicatorColor { get; set; } = Color.Default;
		public Color SelectedIndicatorColor { get; set; } = Color.Default;
	}

	public abstract class TableSectionBase : BindableObject
	{
		public string Title { get; set; }
		internal TableView Table;
		internal abstract void Attach(TableView table);
	}

	public abstract class TableSectionBase<T> : TableSectionBase, IList<T> where T : BindableObject
	{
		readonly List<T> items = new List<T>();

		public T this[int index] { get => items[index]; set { items[index] = value; Adopt(value); } }
		public int Count => items.Count;
		public bool IsReadOnly => false;
		public void Add(T item) { items.Add(item); Adopt(item); }
		public void Add(IEnumerable<T> items) { foreach (var i in items.ToList()) Add(i); }
		/// <summary>
		/// Changes to a section raise no CollectionChanged in this stub, unlike Xamarin.Forms,
		/// whose TableSectionBase&lt;T&gt; is an INotifyCollectionChanged that reports each add,
		/// insert, remove and clear.
		/// </summary>
		public void Clear() => items.Clear();
		public bool Contains(T item) => items.Contains(item);
		public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
		public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
		public int IndexOf(T item) => items.IndexOf(item);
		public void Insert(int index, T item) { items.Insert(index, item); Adopt(item); }
		public bool Remove(T item) => items.Remove(item);
		public void RemoveAt(int index) => items.RemoveAt(index);

		void Adopt(T item)
		{
			if (Table == null) return;
			if (item is TableSectionBase s) s.Attach(Table);
			if (item is Cell c) c.Parent = Table;
		}

		internal override void Attach(TableView table)
		{
			Table = table;
			foreach (var i in items) Adopt(i);
		}
	}

	public sealed class TableSection : TableSectionBase<Cell>
	{
		public TableSection() { }
		public TableSection(string title) { Title = title; }
	}

	public sealed class TableRoot : TableSectionBase<TableSection>
	{
		public TableRoot() { }
		public TableRoot(string title) { Title = title; }
	}

	public class TableView : View
	{
		TableRoot root;
		public TableView() { Root = new TableRoot(); }
		public TableRoot Root { get => root; set { root = value; root?.Attach(this); } }
		public bool HasUnevenRows { get; set; }
		public TableIntent Intent { get; set; } = TableIntent.Data;
		internal override IEnumerable<Element> VisualChildren => root == null ? Enumerable.Empty<Element>() : root.SelectMany(s => s).Cast<Element>();
	}

	public abstract class BaseMenuItem : Element { }

	public class MenuItem : BaseMenuItem
	{
		public string Text { get; set; }
		public object CommandParameter { get; set; }
		public bool IsDestructive { get; set; }
		public event EventHandler Clicked;
		internal void Activate() => Clicked?.Invoke(this, EventArgs.Empty);
	}

	public abstract class Cell : Element
	{
		public IList<MenuItem> ContextActions { get; } = new List<MenuItem>();
		public double Height { get; set; } = -1;
		public event EventHandler Tapped;
		internal bool CanTap => Tapped != null;
		internal void SendTapped() => Tapped?.Invoke(this, EventArgs.Empty);
		internal override IEnumerable<Element> VisualChildren => ContextActions;
	}

	public class ViewCell : Cell
	{
		View view;
		public View View
		{
			get => view;
			set { if (view != null) view.Parent = null; view = value; if (value != null) value.Parent = this; }
		}
		internal override IEnumerable<Element> VisualChildren => view == null ? base.VisualChildren : new Element[] { view }.Concat(base.VisualChildren);
	}

	public abstract class GestureRecognizer : Element, IGestureRecognizer { }

	public sealed class TapGestureRecognizer : GestureRecognizer
	{
		public int NumberOfTapsRequired { get; set; } = 1;
		public event EventHandler Tapped;
		internal void SendTapped(View sender) => Tapped?.Invoke(sender, EventArgs.Empty);
	}

	public class PanUpdatedEventArgs : EventArgs
	{
		public PanUpdatedEventArgs(GestureStatus type, int gestureId, double totalx, double totaly) { StatusType = type; GestureId = gestureId; TotalX = totalx; TotalY = totaly; }
		public GestureStatus StatusType { get; }
		public int GestureId { get; }
		public double TotalX { get; }
		public double TotalY { get; }
	}

	public class PanGestureRecognizer : GestureRecognizer
	{
		/// <summary>
		/// Nothing in this stub raises PanUpdated, so handlers never run; in Xamarin.Forms the
		/// platform raises it with Started, Running and Completed or Canceled updates as a pan is
		/// made on the view.
		/// </summary>
		public event EventHandler<PanUpdatedEventArgs> PanUpdated;
	}

	public class PinchGestureUpdatedEventArgs : EventArgs
	{
		/// <summary>
		/// Scale is fixed at 1 and ScaleOrigin left at its default, with no constructor to set
		/// them, unlike Xamarin.Forms, whose arguments carry the status, scale change and origin of
		/// each pinch update.
		/// </summary>
		public double Scale { get; } = 1;
		public Point ScaleOrigin { get; }
	}

	public sealed class PinchGestureRecognizer : GestureRecognizer
	{
		/// <summary>
		/// Nothing in this stub raises PinchUpdated, unlike Xamarin.Forms, where the platform
		/// raises it as a pinch is made on the view.
		/// </summary>
		public event EventHandler<PinchGestureUpdatedEventArgs> PinchUpdated;
	}
}
