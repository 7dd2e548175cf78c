// Stand-in of Xamarin.Forms (application and pages): Application with its Properties file, Page, ContentPage,
// NavigationPage, INavigation with real stacks, alerts that wait for the screen's answer, and the platform
// configuration namespaces. The page on top is shown in turn on the UI thread: sized to the phone, then OnAppearing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
	public partial class Application : Element
	{
		Page mainPage;
		IDictionary<string, object> properties;
		internal readonly List<Page> ModalStack = new List<Page>();

		public Application() { Current = this; }

		public static Application Current { get; set; }

		public Page MainPage
		{
			get => mainPage;
			set
			{
				if (mainPage != null) mainPage.Parent = null;
				ModalStack.Clear();
				mainPage = value;
				if (value != null) value.Parent = this;
				PageHost.Changed();
			}
		}

		// Kept in a file of the user's home folder, as the phone keeps them in the app's storage.
		internal static string PropertiesFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".brinovo", "PropertyStore.forms");

		public IDictionary<string, object> Properties => properties ??= LoadProperties();

		/// <summary>
		/// The file is written on the calling thread before an already completed task is returned,
		/// so nothing is saved later in the background as the platform's serializer in
		/// Xamarin.Forms does.
		/// </summary>
		public Task SavePropertiesAsync()
		{
			var list = Properties.Select(p => new[] { p.Key, p.Value?.GetType().Name ?? "Null", Convert.ToString(p.Value is DateTime d ? d.ToString("o") : p.Value, CultureInfo.InvariantCulture) });
			Directory.CreateDirectory(Path.GetDirectoryName(PropertiesFile));
			File.WriteAllText(PropertiesFile, JsonSerializer.Serialize(list));
			return Task.CompletedTask;
		}

		static IDictionary<string, object> LoadProperties()
		{
			var d = new Dictionary<string, object>();
			if (!File.Exists(PropertiesFile)) return d;
			foreach (var p in JsonSerializer.Deserialize<string[][]>(File.ReadAllText(PropertiesFile)))
			{
				string v = p[2];
				d[p[0]] = p[1] switch
				{
					"Null" => null,
					"Boolean" => bool.Parse(v),
					"Int32" => int.Parse(v, CultureInfo.InvariantCulture),
					"Int64" => long.Parse(v, CultureInfo.InvariantCulture),
					"Double" => double.Parse(v, CultureInfo.InvariantCulture),
					"Decimal" => decimal.Parse(v, CultureInfo.InvariantCulture),
					"DateTime" => DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
					_ => v,
				};
			}
			return d;
		}

		internal override IEnumerable<Element> VisualChildren => mainPage == null ? Enumerable.Empty<Element>() : new Element[] { mainPage };
	}

	public interface IConfigPlatform { }

	public interface IPlatformElementConfiguration<out TPlatform, out TElement> where TPlatform : IConfigPlatform where TElement : Element
	{
		TElement Element { get; }
	}

	class PlatformElementConfiguration<TPlatform, TElement> : IPlatformElementConfiguration<TPlatform, TElement> where TPlatform : IConfigPlatform where TElement : Element
	{
		public PlatformElementConfiguration(TElement element) { Element = element; }
		public TElement Element { get; }
	}

	public class Page : VisualElement
	{
		protected virtual void OnAppearing() { }
		protected virtual void OnDisappearing() { }
		internal void SendAppearing() => OnAppearing();
		internal void SendDisappearing() => OnDisappearing();

		public IPlatformElementConfiguration<T, Page> On<T>() where T : IConfigPlatform => new PlatformElementConfiguration<T, Page>(this);

		public Task DisplayAlert(string title, string message, string cancel) => Dialog.Open(title, message, cancel, new string[0]);

		public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel) => await Dialog.Open(title, message, cancel, new[] { accept }) == accept;

		public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons) =>
			Dialog.Open(title, null, cancel, (buttons ?? new string[0]).Concat(destruction == null ? new string[0] : new[] { destruction }).ToArray());
	}

	public abstract class TemplatedPage : Page { }

	public class ContentPage : TemplatedPage
	{
		View content;
		public View Content
		{
			get => content;
			set { if (content != null) content.Parent = null; content = value; if (value != null) { value.Parent = this; LayoutChildren(); } }
		}

		internal override void LayoutChildren()
		{
			if (content != null && Width >= 0) content.Layout(new Rectangle(0, 0, Width, Height));
		}

		internal override IEnumerable<Element> VisualChildren => content == null ? Enumerable.Empty<Element>() : new Element[] { content };
	}

	public class NavigationPage : Page
	{
		internal readonly List<Page> Stack = new List<Page>();

		public NavigationPage(Page root) { Push(root); }

		public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.Create("HasNavigationBar", typeof(bool), typeof(Page), true);

		/// <summary>
		/// This stub has an empty body, so the value is never stored on the page; Xamarin.Forms
		/// sets HasNavigationBarProperty on the page, and reading it back gives the value set.
		/// </summary>
		public static void SetHasNavigationBar(BindableObject page, bool value) { }

		internal void Push(Page page)
		{
			Stack.Add(page);
			page.Parent = this;
		}

		internal Page Pop(int keep)
		{
			Page popped = null;
			while (Stack.Count > keep)
			{
				popped = Stack[Stack.Count - 1];
				Stack.RemoveAt(Stack.Count - 1);
				popped.Parent = null;
			}
			return popped;
		}

		internal override void LayoutChildren()
		{
			if (Stack.Count > 0) Stack[Stack.Count - 1].Layout(new Rectangle(0, 0, Width, Height));
		}

		internal override IEnumerable<Element> VisualChildren => Stack.Skip(Stack.Count - 1);
	}

	public interface INavigation
	{
		IReadOnlyList<Page> ModalStack { get; }
		IReadOnlyList<Page> NavigationStack { get; }
		Task PushAsync(Page page);
		Task PushAsync(Page page, bool animated);
		Task<Page> PopAsync();
		Task<Page> PopAsync(bool animated);
		Task PopToRootAsync();
		Task PopToRootAsync(bool animated);
		Task PushModalAsync(Page page);
		Task PushModalAsync(Page page, bool animated);
		Task<Page> PopModalAsync();
		Task<Page> PopModalAsync(bool animated);
	}

	// The Navigation of an element: its page's NavigationPage for the stack, the application for the modal pages.
	class NavigationProxy : INavigation
	{
		readonly Element owner;
		public NavigationProxy(Element owner) { this.owner = owner; }

		NavigationPage Host
		{
			get
			{
				for (Element e = owner; e != null; e = e.Parent)
					if (e is NavigationPage n) return n;
				return null;
			}
		}

		NavigationPage HostOr(string what) => Host ?? throw new InvalidOperationException(what + " is not supported globally on Android, please use a NavigationPage.");

		static List<Page> Modals => Application.Current.ModalStack;

		public IReadOnlyList<Page> ModalStack => Modals.ToList();
		public IReadOnlyList<Page> NavigationStack => Host?.Stack.ToList() ?? new List<Page>();

		public Task PushAsync(Page page) => PushAsync(page, true);
		public Task PushAsync(Page page, bool animated)
		{
			HostOr("PushAsync").Push(page);
			return PageHost.Changed();
		}

		public Task<Page> PopAsync() => PopAsync(true);
		public async Task<Page> PopAsync(bool animated)
		{
			var host = HostOr("PopAsync");
			if (host.Stack.Count < 2) return null;
			Page p = host.Pop(host.Stack.Count - 1);
			await PageHost.Changed();
			return p;
		}

		public Task PopToRootAsync() => PopToRootAsync(true);
		public Task PopToRootAsync(bool animated)
		{
			HostOr("PopToRootAsync").Pop(1);
			return PageHost.Changed();
		}

		public Task PushModalAsync(Page page) => PushModalAsync(page, true);
		public Task PushModalAsync(Page page, bool animated)
		{
			Modals.Add(page);
			page.Parent = Application.Current;
			return PageHost.Changed();
		}

		public Task<Page> PopModalAsync() => PopModalAsync(true);
		public async Task<Page> PopModalAsync(bool animated)
		{
			if (Modals.Count == 0) throw new InvalidOperationException("PopModalAsync failed because modal stack is currently empty.");
			Page p = Modals[Modals.Count - 1];
			Modals.RemoveAt(Modals.Count - 1);
			p.Parent = null;
			await PageHost.Changed();
			return p;
		}
	}

	// What the phone shows: the top modal page or the main page, down to the top of a NavigationPage.
	static class PageHost
	{
		internal static Page Shown;

		internal static Page Root => Application.Current == null ? null : Application.Current.ModalStack.LastOrDefault() ?? Application.Current.MainPage;

		internal static Page Top(Page p) => p is NavigationPage n && n.Stack.Count > 0 ? Top(n.Stack[n.Stack.Count - 1]) : p;

		// After a change of the stacks the page then on top is shown, in turn, on the UI thread.
		internal static Task Changed()
		{
			Page root = Root;
			var done = new TaskCompletionSource<bool>();
			Device.BeginInvokeOnMainThread(() =>
			{
				try { Show(root); }
				finally { done.SetResult(true); }
			});
			return done.Task;
		}

		static void Show(Page root)
		{
			Page page = Top(root);
			if (page == Shown) return;
			Page old = Shown;
			Shown = page;
			old?.SendDisappearing();
			if (page == null) return;
			root.Layout(new Rectangle(0, 0, Screen.Width, Screen.Height));
			page.Layout(new Rectangle(0, 0, Screen.Width, Screen.Height));
			Screen.MakeNativeViews(page);
			page.SendAppearing();
		}
	}
}

namespace Xamarin.Forms.PlatformConfiguration
{
	public sealed class iOS : IConfigPlatform { }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
	public enum UIModalPresentationStyle { FullScreen, FormSheet, Automatic, OverFullScreen, PageSheet }

	public static class Page
	{
		/// <summary>
		/// This stub ignores the style and only returns the configuration it was given;
		/// Xamarin.Forms stores the style on the configured page so that iOS presents the modal
		/// page with it.
		/// </summary>
		public static IPlatformElementConfiguration<iOS, Xamarin.Forms.Page> SetModalPresentationStyle(this IPlatformElementConfiguration<iOS, Xamarin.Forms.Page> config, UIModalPresentationStyle value) => config;
	}
}

namespace Xamarin.Forms.PlatformConfiguration.AndroidSpecific
{
	// The namespace is imported by the shared code; nothing from it is used.
	public static class TabbedPage { }
}

namespace Xamarin.Forms.Internals
{
	// The namespace is imported by the shared code; nothing from it is used.
	[AttributeUsage(AttributeTargets.All)]
	public sealed class PreserveAttribute : Attribute { }
}
