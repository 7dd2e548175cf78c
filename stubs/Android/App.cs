// Stand-in of Mono.Android's Android.App: the application context, the activity and the system services that the
// Android head calls. The activity's window is the phone's screen (Android.Util.DisplayMetrics gives its size).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Android.App
{
    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public enum Result
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public Android.Views.SoftInput WindowSoftInputMode { get; set; }
    }

    public class Activity : Context
    {
        public Android.Views.Window Window { get; } = new Android.Views.Window();
        public Android.Views.IWindowManager WindowManager { get; } = new Android.Views.WindowManager();
        public FragmentManager FragmentManager { get; } = new FragmentManager();
        public Android.Views.View CurrentFocus => null;

        // Raised when the activity finishes (FinishAffinity): the host then closes the program.
        public event EventHandler Finished;

        // What the system does to start an activity (the launcher calls it).
        public void PerformCreate(Bundle savedInstanceState)
        {
            // The phone's language: the shop's customers use Russian phones.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("ru-RU");
            OnCreate(savedInstanceState);
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual void OnBackPressed()
        {
            FinishAffinity();
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        // No other app is installed here: the intent is written to the console, as the phone would open it.
        public void StartActivity(Intent intent)
        {
            Console.WriteLine("[android] " + intent.Action + " " + intent.Data);
        }

        public void FinishAffinity()
        {
            Finished?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ActivityManager : Java.Lang.Object
    {
        // The memory of this machine, as the GC sees it.
        public void GetMemoryInfo(MemoryInfo outInfo)
        {
            GCMemoryInfo gc = GC.GetGCMemoryInfo();
            outInfo.TotalMem = gc.TotalAvailableMemoryBytes;
            outInfo.AvailMem = gc.TotalAvailableMemoryBytes - gc.MemoryLoadBytes;
            outInfo.LowMemory = gc.MemoryLoadBytes >= gc.HighMemoryLoadThresholdBytes;
        }

        public class MemoryInfo : Java.Lang.Object
        {
            public long AvailMem { get; set; }
            public long TotalMem { get; set; }
            public bool LowMemory { get; set; }
        }
    }

    public class Fragment : Java.Lang.Object
    {
    }

    public class FragmentManager : Java.Lang.Object
    {
        internal readonly Dictionary<string, Fragment> fragments = new Dictionary<string, Fragment>();

        public Fragment FindFragmentByTag(string tag)
        {
            return fragments.TryGetValue(tag, out Fragment f) ? f : null;
        }

        public FragmentTransaction BeginTransaction()
        {
            return new FragmentTransaction(this);
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager manager;
        readonly Dictionary<string, Fragment> added = new Dictionary<string, Fragment>();

        internal FragmentTransaction(FragmentManager manager)
        {
            this.manager = manager;
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag)
        {
            added[tag] = fragment;
            return this;
        }

        public int Commit()
        {
            foreach (var f in added)
            {
                manager.fragments[f.Key] = f.Value;
            }
            return 0;
        }
    }
}
