// Stand-in of Xamarin.Forms (Device, DependencyService, animations): one UI thread runs everything — queued
// actions, Device.StartTimer in real time, await continuations (its SynchronizationContext) — as the phone's main
// thread does. Animations give the end value after their duration.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
	public static class Device
	{
		public const string iOS = "iOS";
		public const string Android = "Android";

		public static string RuntimePlatform => Android;

		public static void BeginInvokeOnMainThread(Action action) => UiThread.Post(action);

		public static void StartTimer(TimeSpan interval, Func<bool> callback) => UiThread.AddTimer(interval, callback, false);

		public static double GetNamedSize(NamedSize size, Type targetElementType) => size switch
		{
			NamedSize.Micro => 10,
			NamedSize.Medium => 17,
			NamedSize.Large => 22,
			NamedSize.Body => 16,
			NamedSize.Title => 24,
			NamedSize.Subtitle => 16,
			NamedSize.Caption => 12,
			_ => 14,
		};
	}

	// The UI thread: a queue of actions and a list of timers, run one at a time on a dedicated thread.
	static class UiThread
	{
		class Timer
		{
			public DateTime Due;
			public TimeSpan Interval;
			public Func<bool> Callback;
			public bool Repeated;   // already fired once and asked again: a ticking timer, not pending work
			public bool Animation;
		}

		class Context : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) => UiThread.Post(() => d(state));
			public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
			public override void OperationStarted() => Interlocked.Increment(ref asyncVoids);
			public override void OperationCompleted() => Interlocked.Decrement(ref asyncVoids);
			public override SynchronizationContext CreateCopy() => this;
		}

		static readonly object gate = new object();
		static readonly Queue<Action> queue = new Queue<Action>();
		static readonly List<Timer> timers = new List<Timer>();
		static Thread thread;
		static bool running;
		static int asyncVoids;
		internal static readonly ConcurrentQueue<Exception> Errors = new ConcurrentQueue<Exception>();

		static void Start()
		{
			lock (gate)
			{
				if (thread != null) return;
				thread = new Thread(Loop) { IsBackground = true, Name = "UI thread" };
				thread.Start();
			}
		}

		internal static bool IsUiThread => Thread.CurrentThread == thread;

		internal static void Post(Action action)
		{
			Start();
			lock (gate)
			{
				queue.Enqueue(action);
				Monitor.PulseAll(gate);
			}
		}

		internal static void AddTimer(TimeSpan interval, Func<bool> callback, bool animation)
		{
			Start();
			lock (gate)
			{
				timers.Add(new Timer { Due = DateTime.UtcNow + interval, Interval = interval, Callback = callback, Animation = animation });
				Monitor.PulseAll(gate);
			}
		}

		// Runs the action on the UI thread and waits for it; its exception is thrown here.
		internal static void Invoke(Action action)
		{
			if (IsUiThread) { action(); return; }
			Exception error = null;
			using (var done = new ManualResetEventSlim())
			{
				Post(() =>
				{
					try { action(); }
					catch (Exception e) { error = e; }
					finally { done.Set(); }
				});
				done.Wait();
			}
			if (error != null) throw new TargetInvocationException(error.Message, error);
		}

		// Nothing to run now, no first firing of a timer or animation within the horizon, no async void handler
		// still running (unless it waits for an alert's answer).
		internal static bool IsIdle(TimeSpan horizon)
		{
			lock (gate)
			{
				if (queue.Count > 0 || running) return false;
				DateTime limit = DateTime.UtcNow + horizon;
				if (timers.Any(t => (!t.Repeated || t.Animation) && t.Due <= limit)) return false;
			}
			return Volatile.Read(ref asyncVoids) <= 0 || Dialog.Current != null;
		}

		static void Loop()
		{
			SynchronizationContext.SetSynchronizationContext(new Context());
			while (true)
			{
				Action action = null;
				Timer timer = null;
				lock (gate)
				{
					while (true)
					{
						if (queue.Count > 0) { action = queue.Dequeue(); break; }
						DateTime now = DateTime.UtcNow;
						timer = timers.Where(t => t.Due <= now).OrderBy(t => t.Due).FirstOrDefault();
						if (timer != null) { timers.Remove(timer); break; }
						int wait = timers.Count == 0 ? Timeout.Infinite : (int)Math.Max(1, Math.Ceiling((timers.Min(t => t.Due) - now).TotalMilliseconds));
						Monitor.Wait(gate, wait);
					}
					running = true;
				}
				try
				{
					if (action != null) action();
					else if (timer.Callback())
						lock (gate)
						{
							timer.Due = DateTime.UtcNow + timer.Interval;
							timer.Repeated = true;
							timers.Add(timer);
						}
				}
				catch (Exception e)
				{
					Errors.Enqueue(e);
				}
				finally
				{
					lock (gate) running = false;
				}
			}
		}
	}

	public enum DependencyFetchTarget { GlobalInstance, NewInstance }

	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public class DependencyAttribute : Attribute
	{
		public DependencyAttribute(Type implementorType) { Implementor = implementorType; }
		internal Type Implementor { get; }
	}

	// [assembly: ExportRenderer(typeof(TheView), typeof(ItsRenderer))]: the platform's renderer of a view type.
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	public class ExportRendererAttribute : Attribute
	{
		public ExportRendererAttribute(Type handler, Type target) { Handler = handler; Target = target; }
		public Type Handler { get; }
		public Type Target { get; }
	}

	// Finds the classes named by [assembly: Dependency(typeof(X))] in the loaded assemblies.
	public static class DependencyService
	{
		static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

		public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
		{
			lock (instances)
			{
				if (fetchTarget == DependencyFetchTarget.GlobalInstance && instances.TryGetValue(typeof(T), out object o)) return (T)o;
				Type type = AppDomain.CurrentDomain.GetAssemblies()
					.SelectMany(a => a.GetCustomAttributes<DependencyAttribute>())
					.Select(d => d.Implementor)
					.FirstOrDefault(t => typeof(T).IsAssignableFrom(t));
				if (type == null) return null;
				T instance = (T)Activator.CreateInstance(type);
				if (fetchTarget == DependencyFetchTarget.GlobalInstance) instances[typeof(T)] = instance;
				return instance;
			}
		}
	}

	public static class ViewExtensions
	{
		public static Task<bool> TranslateTo(this VisualElement view, double x, double y, uint length = 250, Easing easing = null) =>
			Animate(view, "translate", length, () => { view.TranslationX = x; view.TranslationY = y; });

		public static Task<bool> FadeTo(this VisualElement view, double opacity, uint length = 250, Easing easing = null) =>
			Animate(view, "fade", length, () => view.Opacity = opacity);

		public static Task<bool> RotateTo(this VisualElement view, double rotation, uint length = 250, Easing easing = null) =>
			Animate(view, "rotate", length, () => view.Rotation = rotation);

		// After length ms the end value is set and the task ends with false; a newer animation of the same
		// kind on the view cancels this one (its task ends with true).
		static Task<bool> Animate(VisualElement view, string kind, uint length, Action end)
		{
			var done = new TaskCompletionSource<bool>();
			bool cancelled = false;
			UiThread.Post(() =>
			{
				if (view.Animations.TryGetValue(kind, out Action cancel)) cancel();
				view.Animations[kind] = () => { cancelled = true; done.TrySetResult(true); };
				UiThread.AddTimer(TimeSpan.FromMilliseconds(length), () =>
				{
					if (cancelled) return false;
					view.Animations.Remove(kind);
					end();
					done.TrySetResult(false);
					return false;
				}, true);
			});
			return done.Task;
		}
	}
}
