/*
 * Reports on-screen keyboard visibility and height to shared code through the IKeyboardService
 * dependency registration. The constructor caches the input method manager and registers this
 * object as a global-layout listener on the main activity's decor view. After that, every layout
 * pass calls OnGlobalLayout, which compares IsAcceptingText with the remembered wasShown flag and
 * raises KeyboardIsShown or KeyboardIsHidden only when the state flips. KeyboardHeight works
 * separately and measures the gap below the window's visible frame.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;

using Common;
using Brinovo;
using Java.Interop;
using Java.Lang;

[assembly: Xamarin.Forms.Dependency(typeof(Brinovo.Droid.KeyboardService))]
namespace Brinovo.Droid
{
    public class KeyboardService : Java.Lang.Object, Common.IKeyboardService, ViewTreeObserver.IOnGlobalLayoutListener
    {
        InputMethodManager inputMethodManager;
        bool wasShown = false;

        public event EventHandler KeyboardIsShown;
        public event EventHandler KeyboardIsHidden;

        /// <summary>
        /// Must run only after App.AndroidMainActivity holds the created MainActivity, because
        /// SubscribeEvents casts it and reads its window.
        /// </summary>
        public KeyboardService()
        {
            this.GetInputMethodManager();
            this.SubscribeEvents();


        }

        public int KeyboardHeight()
        {
            double QuerryOffset = 0.15;
            Activity activity = App.AndroidMainActivity as Activity;
            View vw = activity.Window.DecorView.RootView;
            Rect r = new Rect();
            vw.GetWindowVisibleDisplayFrame(r);
            int height = vw.RootView.Height;
            int heightDiff = height - r.Bottom;
            // The gap counts as a keyboard only if it is above 15% of the root height. For
            // example, a root of 2000 px with a frame bottom of 1100 gives a gap of 900, which is
            // above 300, and 900 / ScaledDensity 3.0 returns 300.
            if (heightDiff > height * QuerryOffset)
            {
                DisplayMetrics metrics = activity.Resources.DisplayMetrics;
                heightDiff = (int)(heightDiff / metrics.ScaledDensity);
                return heightDiff;
            }
            else return 0;
        }
        public void OnGlobalLayout()
        {
            this.GetInputMethodManager();
            Rect r = new Rect();
            MainActivity activity = (MainActivity)App.AndroidMainActivity;
            if (!wasShown && IsCurrentlyShown())
            {
                KeyboardIsShown?.Invoke(this, EventArgs.Empty);
                wasShown = true;
            }
            else if (wasShown && !IsCurrentlyShown())
            {
                KeyboardIsHidden?.Invoke(this, EventArgs.Empty);
                wasShown = false;
            }

        }

        bool IsCurrentlyShown()
        {
            return inputMethodManager.IsAcceptingText;
        }

        void GetInputMethodManager()
        {
            // Fetches the manager again if the Java peer behind the cached one has been released
            // and its handle is zero.
            if (inputMethodManager == null || inputMethodManager.Handle == IntPtr.Zero)
            {
                inputMethodManager = Android.App.Application.Context.GetSystemService(Context.InputMethodService) as InputMethodManager;
            }
        }
        void SubscribeEvents()
        {
            MainActivity activity = (MainActivity)App.AndroidMainActivity;
            Window rootWindow = activity.Window;
            rootWindow.DecorView.ViewTreeObserver.AddOnGlobalLayoutListener(this);   //OnGlobalLayout               
        }
    }
}
