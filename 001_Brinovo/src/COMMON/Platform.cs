/*
 * Gives shared code static access to platform-specific services by forwarding to one Platform
 * implementation. GetService resolves that implementation from Xamarin.Forms DependencyService on
 * first use and caches it in dservice. Nearly every method is a one-line pass-through, so results,
 * errors and threading come from the platform class. The keyboard methods instead resolve
 * IKeyboardService on each call. Methods that take a callback, such as permissions, payment and
 * speech, deliver their outcome through the Action passed in.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Common
{
    public class PlatformApp
    {

        /// <summary>
        /// Cached platform implementation; while no implementation is registered it stays null and
        /// is looked up again on the next call.
        /// </summary>
        static Platform dservice;


        public static void InitKeyboardService(Action<bool> OnHideShow)
        {
            // DependencyService.Get returns null when nothing is registered, and then no handler
            // is attached. Each call adds two more handlers.
            IKeyboardService kserv=Xamarin.Forms.DependencyService.Get<IKeyboardService>();
            if (kserv != null)
            {
                kserv.KeyboardIsShown += (o, e) => {OnHideShow(true);};
                kserv.KeyboardIsHidden += (o, e) => { OnHideShow(false); };
            }
        }

        public static int KeyboardHeight()
        {
            // Unlike InitKeyboardService this has no check for a missing keyboard service, so one
            // must be registered.
            return Xamarin.Forms.DependencyService.Get<IKeyboardService>().KeyboardHeight();
        }

		public static Platform GetService()
		{
			if (dservice == null)
			{
				dservice = Xamarin.Forms.DependencyService.Get<Platform>();
			}
			return dservice;
		}

		// ActivityController
		public static void ActivityController(string type, string url)
		{
			GetService().ActivityController(type, url);
		}

		public static int BiometryType()
		{
			return GetService().BiometryType();
		}

		public static bool IsDarkMode()
		{
			return GetService().IsDarkMode();
		}

		public static void QuitApp()
		{
			GetService().QuitApp();
		}



		public static bool InternetCheck()
		{
			return GetService().InternetCheck();
		}

		public static void InternetClearCookies()
		{
			 GetService().InternetClearCookies();
		}

        public static byte[] ScreenShot()
        {
            return GetService().ScreenShot();
        }


		public static void StatusBarStyle(bool lite)
		{
			GetService().StatusBarStyle(lite);
		}
        public static bool FileExists(string fold, string fl)
        {
            return GetService().FileExists(fold, fl);
        }
        public static void FileRename(string fold, string fl, string tofl)
        {
            GetService().FileRename(fold, fl, tofl);
        }
        public static byte[] FileLoadByte(string fold, string fl)
        {
            return GetService().FileLoadByte(fold, fl);
        }
		public static string FileLoad(string fold, string fl)
		{
			return GetService().FileLoad(fold, fl);
		}

        public static void FileSave(string fl, string st)
        {
            // Saving goes through AddToDump with rewrite set to true and takes no folder argument,
            // unlike the other file methods.
            GetService().AddToDump(fl, st, true);
        }

        public static void FileRemove(string fold, string fl)
        {
            GetService().FileRemove(fold, fl);
        }

        public static void ClipboardSet(string st)
		{
			GetService().ClipboardSet(st);
		}

		public static void OpenUrl(string st)
		{
			GetService().OpenUrl(st);
		}

		public static bool Print(Xamarin.Forms.WebView ww)
		{
			return GetService().Print(ww);
		}

		public static bool CheckAnimation()
		{
			// Asks the platform for the setting named ANIMATION; the platform class decides what
			// true means.
			return GetService().CheckSystemSettings("ANIMATION");
		}

		public static void HideKeyboard()
		{
			GetService().HideKeyboard();
		}
		public static void ShowKeyboard(Xamarin.Forms.Keyboard tp)
		{
			GetService().ShowKeyboard(tp);
		}

		public static Xamarin.Forms.Size StringSize(string text, string fontname, double fontsize, double maxwidth = 1000)
        {
            if (text == null) text="";
            // Strips anything shaped like a tag before measuring. The lazy .*? stops at the first
            // '>', so "<b>Hi</b>" is measured as "Hi", and null text is measured as empty.
            text = Regex.Replace(text, "<.*?>", String.Empty);


			return GetService().StringSize(text, fontname, fontsize, maxwidth);
        }

        public static string GetVersion()
        {
            return GetService().GetVersion();
        }


		public static void OutputDebugString(string st)
		{
			GetService().OutputDebugString(st); 
		}



		/// <summary>
		/// The outcome arrives as an int through act; its meaning is set by the platform class.
		/// </summary>
		public static void PayServiceCheck(Action<int> act)
		{
			GetService().PayServiceCheck(act);
		}

		/// <summary>
		/// The parameters pass through unchanged, and the answer comes back to act as a string.
		/// </summary>
		public static void PayServiceRequest(Dictionary<string, object> param, Action<string> act)
		{
			GetService().PayServiceRequest(param, act);
		}

        /// <summary>
        /// Permission results arrive through the callback as a bool.
        /// </summary>
        public static void CamPermission(Action<bool> result)
        {
            GetService().CamPermission(result);
        }


        public static void MapPermission(Action<bool> result)
        {
            GetService().MapPermission(result);
        }

        public static void SavePermission(Action<bool> result)
		{
			GetService().SavePermission(result);
		}

        public static void SetBadge(int BadgeCount)
        {
            GetService().SetBadge(BadgeCount);
        }


        public static int EntryHeight()
        {
            return GetService().EntryHeight();
        }

        public static int ScreenStatusHeight()
        {
			return GetService().ScreenStatusHeight();
        }


        public static string PushReady()
        {
            return GetService().PushReady();
        }

        public static void LocationObtain()
        {
            // Forwards to the lowercase locationObtain; it returns nothing here.
            GetService().locationObtain();
        }

        public static byte[] IconToByte(int flag, Dictionary<string, object> dic)
        {
            return GetService().IconToByte(flag, dic);
        }



        public static void AddToDump(string fl, string cnt, bool rewrite)
        {
            GetService().AddToDump(fl, cnt, rewrite);
        }

        public static string GetMem()
        {
            return GetService().GetMem();
        }


        public static string SystemFolder(string fl)
        {
            return GetService().SystemFolder(fl);
        }


        // Распознание голоса
        public static void SpeechTry(Action<bool> oncheck)
        {
            // The speech calls report through their callbacks: SpeechTry gives a bool to oncheck,
            // and SpeachStart gives a string and a bool to OnRec.
            GetService().SpeechTry(oncheck);
        }


        public static void SpeachStart(Action<string,bool> OnRec)
        {
            GetService().SpeachStart(OnRec);
        }

        public static void SpeechStop()
        {
            GetService().SpeechStop();
        }

        public static void SpeechCancel()
        {
            GetService().SpeechCancel();
        }

        public static Xamarin.Forms.Size ImageSizeFromData(byte[] dat)
		{
			return GetService().ImageSizeFromData(dat); 
		}

        /// <summary>
        /// The key and message pass through unchanged; any transformation happens in the platform
        /// class.
        /// </summary>
        public static string  DecodeMessage(string key, string msg)
        {
            return GetService().DecodeMessage(key, msg);
        }

        public static string EncodeMessage(string key, string msg)
        {
            return GetService().EncodeMessage(key, msg);
        }


        public static System.Net.Http.HttpClientHandler GetInsecureHandler()
        {
            return GetService().GetInsecureHandler();
        }

        /// <summary>
        /// The format comes from ZXing and the size from Xamarin.Forms; the platform class returns
        /// the image bytes.
        /// </summary>
        public static byte[] GenerateBarcode(string st, ZXing.BarcodeFormat type, Xamarin.Forms.Size size)
        {
            return GetService().GenerateBarcode(st, type, size);
        }

        // Запрос получение комментария приложения
        public static void ReviewController()
        {
            GetService().ReviewController();
        }

        // Get frame part
        public static byte[] GetFramePart(int flag, string scheme)
        {
            // flag and scheme pass straight through, and the bytes come from the platform class.
            return GetService().GetFramePart(flag, scheme);
        }

    }

}
