// Stand-in of the phone's display and touch (part of the Xamarin.Forms stand-in, in place of its renderers). It prints
// the page on top (and an alert or action sheet over it) as indented text, with a number for each element that can be
// tapped or typed into, and reads commands: tap N|ClassId, press N|ClassId (a long press), type N|ClassId text,
// drag N|ClassId x1 x2, scroll [N|ClassId], back, answer text, wait ms, show, quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
	// An alert or action sheet waiting for the screen's answer.
	class Dialog
	{
		static readonly List<Dialog> open = new List<Dialog>();
		readonly TaskCompletionSource<string> answer = new TaskCompletionSource<string>();
		public string Title, Message, Cancel;
		public string[] Buttons;

		internal static Dialog Current { get { lock (open) return open.LastOrDefault(); } }

		internal static Task<string> Open(string title, string message, string cancel, string[] buttons)
		{
			var d = new Dialog { Title = title, Message = message, Cancel = cancel, Buttons = buttons };
			lock (open) open.Add(d);
			return d.answer.Task;
		}

		internal IEnumerable<string> Choices => Buttons.Concat(Cancel == null ? new string[0] : new[] { Cancel });

		internal void Answer(string text)
		{
			lock (open) open.Remove(this);
			answer.SetResult(text);
		}
	}

	public static class Screen
	{
		public const int Width = 400;
		public const int Height = 800;
		static readonly TimeSpan horizon = TimeSpan.FromMilliseconds(2100);
		static readonly TimeSpan idleTimeout = TimeSpan.FromSeconds(5);
		static readonly List<object> targets = new List<object>();
		static readonly List<Element> shown = new List<Element>();

		// The hardware back button; the Android host may point it at its activity's OnBackPressed.
		public static Action BackPressed { get; set; } = GoBack;

		// The platform's part in a tap: the click of the native view whose listener the element's renderer set, if any.
		public static Func<Element, Action> NativeClick { get; set; }
		// The long click the native view of a shown element listens to, null when none (the platform sets it).
		public static Func<Element, Action> NativeLongClick { get; set; }
		// The touch the native view of a shown element listens to: a finger drawn along screen points (the platform sets it).
		public static Func<Element, Action<IList<Point>>> NativeDrag { get; set; }
		// The scroll of the element's native list, null when it is none (the platform sets it).
		public static Func<Element, Action> NativeScroll { get; set; }

		// The platform's part in showing a page: the renderer of each view of it is made before the page appears.
		public static Action<Element> NativeView { get; set; }

		internal static void MakeNativeViews(Element e)
		{
			NativeView?.Invoke(e);
			foreach (Element c in e.VisualChildren.ToList()) MakeNativeViews(c);
		}

		// Runs the action on the UI thread and waits for it; its exception is thrown here.
		public static void OnUiThread(Action action)
		{
			try { UiThread.Invoke(action); }
			catch (System.Reflection.TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
		}

		public static T OnUiThread<T>(Func<T> func)
		{
			T result = default(T);
			OnUiThread(() => { result = func(); });
			return result;
		}

		// Waits until the UI thread has nothing left to do soon (at most 5 s), then throws what the app threw there.
		public static void WaitIdle()
		{
			DateTime limit = UiThread.IsUiThread ? DateTime.MinValue : DateTime.UtcNow + idleTimeout;
			int calm = 0;
			while (calm < 2 && DateTime.UtcNow < limit)
			{
				calm = UiThread.IsIdle(horizon) ? calm + 1 : 0;
				Thread.Sleep(10);
			}
			var errors = new List<Exception>();
			while (UiThread.Errors.TryDequeue(out Exception e)) errors.Add(e);
			if (errors.Count > 0) throw new AggregateException("The app failed on the UI thread", errors);
		}

		public static string Show()
		{
			WaitIdle();
			return OnUiThread(Render);
		}

		// Runs one command on the UI thread, waits until it is idle and returns the display.
		public static string Execute(string command)
		{
			string[] words = (command ?? "").Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
			string verb = words.Length > 0 ? words[0] : "show";
			string rest = words.Length > 1 ? words[1] : "";
			string note = null;
			switch (verb)
			{
				case "show":
				case "quit":
					break;
				case "wait":
					Thread.Sleep(int.Parse(rest, CultureInfo.InvariantCulture));
					break;
				case "tap":
					note = OnUiThread(() => Tap(Find(rest)));
					break;
				case "press":
					note = OnUiThread(() => Press(Find(rest)));
					break;
				case "drag":
					string[] along = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (along.Length != 3) throw new ArgumentException("drag N|ClassId x1 x2: from x1 to x2 across the element");
					note = OnUiThread(() => Drag(Find(along[0]), double.Parse(along[1], CultureInfo.InvariantCulture), double.Parse(along[2], CultureInfo.InvariantCulture)));
					break;
				case "type":
					string[] args = rest.Split(new[] { ' ' }, 2);
					OnUiThread(() => Type(Find(args[0]), args.Length > 1 ? args[1] : ""));
					break;
				case "scroll":
					OnUiThread(() => Scroll(rest));
					break;
				case "back":
					OnUiThread(() =>
					{
						Dialog d = Dialog.Current;
						if (d != null) d.Answer(d.Cancel);
						else AppCode(BackPressed);
					});
					break;
				case "answer":
					OnUiThread(() =>
					{
						Dialog d = Dialog.Current ?? throw new InvalidOperationException("no alert is open");
						if (!d.Choices.Contains(rest)) throw new ArgumentException("the alert has no button \"" + rest + "\"");
						AppCode(() => d.Answer(rest));
					});
					break;
				default:
					throw new ArgumentException("unknown command \"" + verb + "\" (tap, press, type, drag, scroll, back, answer, wait, show, quit)");
			}
			return (note == null ? "" : note + "\n") + Show();
		}

		// The console: prints the display, then runs each command line and prints the display after it.
		public static void Run(TextReader input, TextWriter output)
		{
			output.WriteLine(Report(() => Show()));
			for (string line; (line = input.ReadLine()) != null;)
			{
				if (line.Trim() == "quit") break;
				if (line.Trim().Length == 0) continue;
				output.WriteLine(Report(() => Execute(line)));
				output.Flush();
			}
		}

		static string Report(Func<string> f)
		{
			try { return f(); }
			catch (AggregateException e) { return string.Concat(e.InnerExceptions.Select(x => "! " + x + "\n")) + Report(() => OnUiThread(Render)); }
			catch (Exception e) { return "? " + e.Message + "\n"; }
		}

		// What the app throws from a command's events is reported as it is from the UI thread.
		static void AppCode(Action action)
		{
			try { action(); }
			catch (Exception e) { UiThread.Errors.Enqueue(e); }
		}

		// A swipe: one screen further down (or right) in the scroll view holding the element, else in the page's first
		// vertical one; the view raises Scrolled as on the phone.
		static void Scroll(string which)
		{
			if (targets.Count == 0) Render();
			Element e = which == "" ? shown.OfType<ScrollView>().FirstOrDefault(v => v.Orientation != ScrollOrientation.Horizontal) : (Element)Find(which);
			for (; e != null && !(e is ScrollView); e = e.Parent)
				if (NativeScroll?.Invoke(e) is Action native) { AppCode(native); return; }
			ScrollView s = e as ScrollView ?? throw new ArgumentException("nothing to scroll there");
			View c = s.Content;
			if (s.Orientation == ScrollOrientation.Horizontal)
				AppCode(() => s.ScrollToAsync(Math.Max(0, Math.Min(s.ScrollX + s.Width, (c?.Width ?? 0) - s.Width)), s.ScrollY, false));
			else
				AppCode(() => s.ScrollToAsync(s.ScrollX, Math.Max(0, Math.Min(s.ScrollY + s.Height, (c?.Height ?? 0) - s.Height)), false));
		}

		// The default hardware back: the top modal page, else the top page of the navigation stack.
		public static void GoBack()
		{
			Application app = Application.Current;
			if (app == null) return;
			if (app.ModalStack.Count > 0) app.ModalStack[app.ModalStack.Count - 1].Navigation.PopModalAsync();
			else if (app.MainPage is NavigationPage n && n.Stack.Count > 1) n.Navigation.PopAsync();
		}

		static object Find(string which)
		{
			if (targets.Count == 0) Render();
			if (int.TryParse(which, out int n))
				return n >= 1 && n <= targets.Count ? targets[n - 1] : throw new ArgumentException("no element numbered " + which);
			return targets.FirstOrDefault(t => (t as Element)?.ClassId == which) ?? shown.FirstOrDefault(e => e.ClassId == which)
				?? throw new ArgumentException("no element with ClassId " + which + " is shown");
		}

		static bool Enabled(Element e)
		{
			for (; e != null; e = e.Parent)
				if (e is VisualElement v && !v.IsEnabled) return false;
			return true;
		}

		static string Tap(object target)
		{
			if (Dialog.Current != null) throw new InvalidOperationException("an alert is open: answer it");
			if (target is MenuItem m) { AppCode(m.Activate); return null; }
			if (!Enabled(target as Element)) return "! the element is disabled: nothing happens";
			for (Element e = (Element)target; e != null; e = e.Parent)
			{
				if (e is Button b) { AppCode(b.SendClicked); return null; }
				if (e is InputView i) { AppCode(() => i.Focus()); return null; }
				if (e is Cell c && c.CanTap) { AppCode(c.SendTapped); return null; }
				if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
				{
					foreach (var g in v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) AppCode(() => g.SendTapped(v));
					return null;
				}
				Action click = NativeClick?.Invoke(e);
				if (click != null) { AppCode(click); return null; }
			}
			return "! nothing there reacts to a tap";
		}

		static string Press(object target)
		{
			if (Dialog.Current != null) throw new InvalidOperationException("an alert is open: answer it");
			for (Element e = (Element)target; e != null; e = e.Parent)
				if (NativeLongClick?.Invoke(e) is Action press) { AppCode(press); return null; }
			return "! nothing there reacts to a long press";
		}

		// A finger put on the element at x1 (from its left edge, at its middle height), drawn to x2 and lifted.
		static string Drag(object target, double x1, double x2)
		{
			if (Dialog.Current != null) throw new InvalidOperationException("an alert is open: answer it");
			for (Element e = (Element)target; e != null; e = e.Parent)
			{
				if (!(NativeDrag?.Invoke(e) is Action<IList<Point>> drag)) continue;
				var v = (VisualElement)e;
				double left = 0, top = 0;
				for (Element a = v; a is VisualElement av; a = a.Parent)
				{
					left += av.X + av.TranslationX - (a is ScrollView s ? s.ScrollX : 0);
					top += av.Y + av.TranslationY - (a is ScrollView s2 ? s2.ScrollY : 0);
				}
				var points = Enumerable.Range(0, 6).Select(i => new Point(left + x1 + (x2 - x1) * i / 5, top + v.Height / 2)).ToList();
				AppCode(() => drag(points));
				return null;
			}
			return "! nothing there follows a finger";
		}

		static void Type(object target, string text)
		{
			if (Dialog.Current != null) throw new InvalidOperationException("an alert is open: answer it");
			if (target is WebView w) { AppCode(() => { if (text.Contains("://")) w.NavigateTo(text); else w.Submit(text); }); return; }
			if (!(target is InputView input)) throw new ArgumentException("one can type only into an entry");
			if (!Enabled(input)) throw new InvalidOperationException("the entry is disabled");
			AppCode(() =>
			{
				input.Focus();
				// The whole text is set at once and Completed is raised even with no return key
				// pressed. On a phone, typing changes an Entry key by key and raises Completed
				// only on return.
				input.Text = text;
				(input as Entry)?.SendCompleted();
				input.Unfocus();
			});
		}

		static bool Tappable(Element e) =>
			e is Button || e is InputView || e is WebView || e is MenuItem || e is Cell c && c.CanTap ||
			e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any() || NativeClick?.Invoke(e) != null || NativeDrag?.Invoke(e) != null;

		static string Render()
		{
			targets.Clear();
			shown.Clear();
			var sb = new StringBuilder();
			Page root = PageHost.Root;
			Page page = PageHost.Top(root);
			if (page == null) return "(no page)\n";
			string where = Application.Current.ModalStack.Count > 0 ? "modal" : "";
			if (page.Parent is NavigationPage n) where += (where == "" ? "" : ", ") + "stack: " + string.Join(" > ", n.Stack.Select(p => p.GetType().Name));
			sb.Append(page.GetType().Name + (where == "" ? "" : " (" + where + ")") + (Enabled(page) ? "" : " (disabled)") + "\n");
			foreach (Element c in page.VisualChildren) Draw(sb, c, 1, 0, false);
			Dialog d = Dialog.Current;
			if (d != null)
			{
				sb.Append("[alert] " + d.Title + "\n");
				if (!string.IsNullOrEmpty(d.Message)) sb.Append("  " + d.Message + "\n");
				sb.Append("  answer: " + string.Join(" | ", d.Choices) + "\n");
			}
			return sb.ToString();
		}

		static void Draw(StringBuilder sb, Element e, int depth, double x, bool scrolled)
		{
			if (e is VisualElement v)
			{
				if (!v.IsVisible || v.Opacity <= 0) return;
				x += v.X + v.TranslationX;
				if (!scrolled && v.Width > 0 && (x >= Width || x + v.Width <= 0)) return;
				if (e is ScrollView s) { x -= s.ScrollX; scrolled = true; }
			}
			shown.Add(e);
			sb.Append(new string(' ', depth * 2));
			if (Tappable(e))
			{
				targets.Add(e);
				sb.Append("[" + targets.Count + "] ");
			}
			sb.Append(e.GetType().Name);
			if (!string.IsNullOrEmpty(e.ClassId)) sb.Append(" #" + System.Text.RegularExpressions.Regex.Replace(e.ClassId, @"\s+", " "));
			string what = e switch
			{
				Label l => Quote(l.Text ?? l.FormattedText?.ToString()),
				Button b => Quote(b.Text),
				InputView i => string.IsNullOrEmpty(i.Text) && !string.IsNullOrEmpty(i.Placeholder) ? "placeholder " + Quote(i.Placeholder) : Quote(i.Text),
				Image im => im.Source is FileImageSource f ? f.File : im.Source != null ? "(picture)" : null,
				WebView w => w.Url + (w.Text == null ? "" : " " + Quote(w.Text)),
				MenuItem m => Quote(m.Text),
				ActivityIndicator a => a.IsRunning ? "(running)" : null,
				ScrollView sv when sv.Orientation != ScrollOrientation.Horizontal && sv.Content != null && sv.Content.Height > sv.Height && sv.Height > 0 =>
					"(scrolled " + sv.ScrollY.ToString("0", CultureInfo.InvariantCulture) + " of " + (sv.Content.Height - sv.Height).ToString("0", CultureInfo.InvariantCulture) + ")",
				_ => null,
			};
			if (what != null) sb.Append(" " + what);
			if (e is VisualElement ve && !ve.IsEnabled) sb.Append(" (disabled)");
			sb.Append("\n");
			foreach (Element c in e.VisualChildren.ToList()) Draw(sb, c, depth + 1, x, scrolled);
		}

		static string Quote(string s) => s == null ? null : "\"" + s.Replace("\n", "\\n") + "\"";
	}
}
