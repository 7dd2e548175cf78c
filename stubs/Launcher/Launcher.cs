// Stand-in of the Android host's part in starting an app (the system that launches it, and the phone's display and
// keys): finds the activity marked [Activity(MainLauncher = true)] in the assemblies beside the program, creates it and
// calls its OnCreate on the UI thread, sends the back key to it, and runs the screen on the console.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Android.App;
using Xamarin.Forms;

namespace Launcher
{
    public static class Launcher
    {
        // Starts the app as the phone does when its icon is tapped; the screen then shows its pages.
        public static Activity Start()
        {
            Type type = FindMainLauncher();
            // The app's own folder (SpecialFolder.Personal) always exists on a phone; here it is under HOME.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify));
            Activity activity = Screen.OnUiThread(() =>
            {
                Activity a = (Activity)Activator.CreateInstance(type);
                a.PerformCreate(null);
                return a;
            });
            Screen.BackPressed = activity.OnBackPressed;
            return activity;
        }

        static Type FindMainLauncher()
        {
            string android = typeof(Activity).Assembly.GetName().Name;
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Where(f => References(f, android)))
            {
                Type type;
                try
                {
                    type = Assembly.Load(AssemblyName.GetAssemblyName(file)).GetTypes()
                        .FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                }
                catch (FileNotFoundException)
                {
                    continue; // beside the program but not one of its assemblies (a test assembly, say)
                }
                if (type != null)
                {
                    return type;
                }
            }
            throw new InvalidOperationException("no activity is marked MainLauncher");
        }

        static bool References(string file, string assembly)
        {
            try
            {
                using (PEReader pe = new PEReader(File.OpenRead(file)))
                {
                    MetadataReader md = pe.GetMetadataReader();
                    return md.AssemblyReferences.Any(r => md.GetString(md.GetAssemblyReference(r).Name) == assembly);
                }
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }

        public static void Main()
        {
            // What the app itself writes to the console goes to the log (stderr), as Android sends it to logcat.
            TextWriter display = Console.Out;
            Console.SetOut(Console.Error);
            Activity activity = Start();
            activity.Finished += (s, e) =>
            {
                display.WriteLine("(the app has closed)");
                display.Flush();
                Environment.Exit(0);
            };
            Screen.Run(Console.In, display);
        }
    }
}
