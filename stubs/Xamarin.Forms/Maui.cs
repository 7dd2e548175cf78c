// Stand-in of the .NET MAUI members that the MAUI-generation files of the shared code call (Microsoft.Maui.Controls,
// .Dispatching, .ApplicationModel, the iOS platform-specifics). The controls are the Xamarin.Forms stand-in's own types,
// which Brinovo.csproj imports globally in place of MAUI's implicit usings; here they get their MAUI-only members.
// Drawing is the served Microsoft.Maui.Graphics: its Color, Rect, Point and Size convert to and from the Forms values.
using System;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace Xamarin.Forms
{
	public partial struct Color
	{
		public static Color FromArgb(string colorAsHex) => Microsoft.Maui.Graphics.Color.FromArgb(colorAsHex);

		// MAUI's default colour is null.
		public static implicit operator Microsoft.Maui.Graphics.Color(Color color) =>
			color.isDefault ? null : new Microsoft.Maui.Graphics.Color((float)color.R, (float)color.G, (float)color.B, (float)color.A);

		public static implicit operator Color(Microsoft.Maui.Graphics.Color color) =>
			color == null ? Default : new Color(color.Red, color.Green, color.Blue, color.Alpha);
	}

	public partial struct Point
	{
		public static implicit operator Microsoft.Maui.Graphics.Point(Point p) => new Microsoft.Maui.Graphics.Point(p.X, p.Y);
		public static implicit operator Point(Microsoft.Maui.Graphics.Point p) => new Point(p.X, p.Y);
	}

	public partial struct Size
	{
		public static implicit operator Microsoft.Maui.Graphics.Size(Size s) => new Microsoft.Maui.Graphics.Size(s.Width, s.Height);
		public static implicit operator Size(Microsoft.Maui.Graphics.Size s) => new Size(s.Width, s.Height);

		// The MAUI generation's text measure gave whole pixels, rounded up so that the text fits.
		public static implicit operator System.Drawing.Size(Size s) => new System.Drawing.Size((int)Math.Ceiling(s.Width), (int)Math.Ceiling(s.Height));
	}

	public partial struct Rectangle
	{
		public static implicit operator Rect(Rectangle r) => new Rect(r.X, r.Y, r.Width, r.Height);
		public static implicit operator Rectangle(Rect r) => new Rectangle(r.X, r.Y, r.Width, r.Height);
	}

	public partial class VisualElement
	{
		// MAUI's laid-out bounds; setting them lays the element out there.
		public Rect Frame { get => Bounds; set => Layout(value); }
		public int ZIndex { get; set; }
	}

	public abstract partial class Layout<T>
	{
		public bool Remove(T item) => Children.Remove(item);
	}

	public partial class Label
	{
		public bool FontAutoScalingEnabled { get; set; } = true;
	}

	public partial class Application
	{
		public IDispatcher Dispatcher { get; } = new UiDispatcher();
	}

	// The one UI thread's timers, as MAUI's dispatcher makes them.
	class UiDispatcher : IDispatcher
	{
		public IDispatcherTimer CreateTimer() => new Timer();

		class Timer : IDispatcherTimer
		{
			int run;
			bool running;
			public TimeSpan Interval { get; set; }
			public event EventHandler Tick;

			// Ticks every Interval until Stop; a stop and a new start drop the earlier run.
			public void Start()
			{
				if (running) return;
				running = true;
				int mine = ++run;
				UiThread.AddTimer(Interval, () =>
				{
					if (mine != run || !running) return false;
					Tick?.Invoke(this, EventArgs.Empty);
					return mine == run && running;
				}, false);
			}

			public void Stop() => running = false;
		}
	}

	// A view drawn by its Drawable. Nothing draws here (the screen prints text), so Invalidate has nothing to redo.
	public class GraphicsView : View
	{
		public IDrawable Drawable { get; set; }
		public void Invalidate() { }
	}
}

namespace Microsoft.Maui.Dispatching
{
	public interface IDispatcher
	{
		IDispatcherTimer CreateTimer();
	}

	public interface IDispatcherTimer
	{
		TimeSpan Interval { get; set; }
		event EventHandler Tick;
		void Start();
		void Stop();
	}
}

namespace Microsoft.Maui.ApplicationModel
{
	// The app's name is its assembly's, the prefix of the resources embedded in it.
	public sealed class AppInfo
	{
		public static AppInfo Current { get; } = new AppInfo();
		public string Name => Xamarin.Forms.Application.Current?.GetType().Assembly.GetName().Name;
	}

	public static class MainThread
	{
		public static void BeginInvokeOnMainThread(Action action) => Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
	}
}

namespace Microsoft.Maui.Controls.PlatformConfiguration
{
	public sealed class iOS : Xamarin.Forms.IConfigPlatform { }
}

namespace Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific
{
	public enum UIModalPresentationStyle { FullScreen }

	public static class Page
	{
		public static Xamarin.Forms.IPlatformElementConfiguration<iOS, Xamarin.Forms.Page> SetModalPresentationStyle(this Xamarin.Forms.IPlatformElementConfiguration<iOS, Xamarin.Forms.Page> config, UIModalPresentationStyle value) => config;
	}
}
