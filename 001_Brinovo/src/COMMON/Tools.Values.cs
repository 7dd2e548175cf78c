/*
 * Holds app-wide static state (screen and font sizes, layout offsets, speech-input controls)
 * together with helpers for reading loosely typed dictionaries, converting strings, formatting
 * dates, phones and money, locating the current page, and running voice dictation. Dictionary
 * getters match keys case-insensitively and fall back to null, "" or zero, and the typed getters
 * build on DicValueString plus the To* converters. Dictation starts in SpeechStart, which finds
 * the button and entry and registers OnSpeech with the platform. OnSpeech then ends or restarts
 * the session through SpeechCancel and SpeechPopup, with SpeechRegim at 2 while listening and 1
 * after stopping.
 */
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using System.Globalization;
using ZXing;
using Newtonsoft.Json;
using Stream = System.IO.Stream;

namespace Common
{
	public partial class Tools
	{
		public static object AndroidMainActivity;
		public static List<string> TornevioPopupActiveList;
		public static string gLatitude;
		public static string gLongitude;

		public static int Width { get; set; }
		public static int Height { get; set; }

		public static int FontLarge { get; set; }
		public static int FontMedium { get; set; }
		public static int FontSmall { get; set; }
		public static int FontSmall2 { get; set; }

		public static int lFontSmall;
		public static int lFontMedium;
		public static int lFontLarge;
		public static int lFontSmall2;

		public static int ScreenStatusHeight;

		public static int EntryHeight;

		public static string version;

		public static int AndroidSdk;
		public static bool AndroidLog;

		public static int TopWindow;
		public static int BottomWindow;
		public static int TopGrid;

		/// <summary>
		/// Last recognised text; OnSpeech drops a result equal to it and resets it to "" after a
		/// commit or cancel so the same phrase can be handled again.
		/// </summary>
		public static string SpeechLastString;
		/// <summary>
		/// Rebuilt with the fixed command words on every SpeechStart.
		/// </summary>
		static List<string> SpeechCommitList;
		/// <summary>
		/// Callback stored by SpeechStart when a layout is given and invoked by OnSpeech when
		/// dictation is committed.
		/// </summary>
		static Action<string> SpeechCommit;

		public static List<Dictionary<string, object>> EntryList;

		static System.Globalization.CultureInfo gCultura;

		public static Entry SpeechEntry;
		public static Image SpeechBtn;
		public static AbsoluteLayout gLayout;

		public static string urlroot2;

		// Настройка BRINOVO_SERVER (например http://127.0.0.1:5080) заменяет хост адреса, путь сохраняется
		public static string ServerUrl(string url)
		{
			string server = Environment.GetEnvironmentVariable("BRINOVO_SERVER");
			if (string.IsNullOrEmpty(server)) return url;
			int path = url.IndexOf('/', url.IndexOf("://") + 3);
			return server.TrimEnd('/') + (path < 0 ? "" : url.Substring(path));
		}

		public static void RemoveDicValue(Dictionary<string, object> dic, string key)
		{
			if (dic != null)
			{
				// The key is lower-cased once and compared with each lower-cased stored key, so
				// the first case-insensitive match in enumeration order is removed; key must not
				// be null.
				key = key.ToLower();
				foreach (KeyValuePair<string, object> item in dic)
				{
					if (item.Key != null && item.Key.ToLower() == key)
					{
						dic.Remove(item.Key);
						// Returning right after Remove ends the enumeration before the modified
						// dictionary is iterated again.
						return;
					}
				}
			}
		}

		/// <summary>
		/// Linear case-insensitive lookup; returns null when the dictionary is null or no key
		/// matches.
		/// </summary>
		public static object DicValue(Dictionary<string, object> dic, string key)
		{
			if (dic != null)
			{
				key = key.ToLower();
				foreach (KeyValuePair<string, object> item in dic)
				{
					if (item.Key != null && item.Key.ToLower() == key)
					{
						return dic[item.Key];
					}
				}
			}

			return null;
		}

		public static string DicValueString(Dictionary<string, object> dic, string key)
		{
			if (dic != null)
			{
				key = key.ToLower();
				foreach (KeyValuePair<string, object> item in dic)
				{
					// A matching key whose value is null is skipped and the scan continues, so the
					// result is "" when no non-null match exists.
					if (item.Key != null && item.Key.ToLower() == key && dic[item.Key] != null)
					{
						return dic[item.Key].ToString();
					}
				}
			}
			return "";
		}

		public static string DicValueString(Dictionary<string, string> dic, string key)
		{
			if (dic != null)
			{
				key = key.ToLower();
				foreach (KeyValuePair<string, string> item in dic)
				{
					if (item.Key != null && item.Key.ToLower() == key && dic[item.Key] != null)
					{
						return dic[item.Key].ToString();
					}
				}
			}
			return "";
		}

		//для наглядного отображения даты и времени в окнах пользователя (отображает день недели для дат +-7 и сегодня/завтра)
		public static string ToUserDate(DateTime dt)
		{
			// Whole-day difference from today. Example: two days ahead gives 2 and a weekday
			// label, seven ahead exceeds 6 and gives day.month, and past dates give a negative
			// value and also fall through to the weekday label.
			TimeSpan diff = dt.Date - System.DateTime.Now.Date;
			if (diff.TotalDays > 6)
			{
				return dt.ToString("dd.MM HH:mm");
			}
			if (dt.Date == System.DateTime.Now.Date)
			{
				return "сегодня " + dt.ToString("HH:mm");
			}
			if (diff.TotalDays == 1)
			{
				return "завтра " + dt.ToString("HH:mm");
			}
			return dt.ToString("ddd HH:mm");
		}

		public static DateTime DicValueDateTime(Dictionary<string, object> dic, string key)
		{
			// The key must exist and hold a DateTime; a missing key yields null and the unboxing
			// cast throws.
			return (DateTime)DicValue(dic, key);
		}

		public static bool DicValueBoolean(Dictionary<string, object> dic, string key)
		{
			// Missing or null values become "" and therefore false.
			return ToBoolean(DicValueString(dic, key));
		}

		public static int DicValueInt(Dictionary<string, object> dic, string key)
		{
			return ToInt(DicValueString(dic, key));
		}

		public static double DicValueDouble(Dictionary<string, object> dic, string key)
		{
			return ToDouble(DicValueString(dic, key));
		}

		public static string DicValueString(Dictionary<string, object> dic, string key, string suffix)
		{
			string st = Tools.DicValueString(dic, key);
			if (st == "")
			{
				return "";
			}
			return st + suffix;
		}

		public static DateTime DicValueDate(Dictionary<string, object> dic, string key)
		{
			// Unlike the other getters, this lookup is case-sensitive and returns 1 Jan 2000 when
			// the key is absent or not a DateTime.
			if (dic != null && dic.ContainsKey(key) && dic[key] is DateTime)
			{
				return (DateTime)dic[key];
			}
			return new DateTime(2000, 1, 1);
		}

		public static string CellKey(object sender)
		{
			Xamarin.Forms.View v;
			// A TornevioCell carries its own ClassId; other senders are resolved to a View and
			// then walked up the visual tree.
			if ((sender is TornevioCell))
			{
				return ((TornevioCell)sender).ClassId;
			}
			else
			{
				if ((sender is ViewCell))
				{
					v = ((ViewCell)sender).View;
				}
				else
				{
					v = (Xamarin.Forms.View)sender;
				}
			}
			//найти идентификатор для кликнутой ячейки
			while (!(v is AbsoluteLayout) && v.Parent is Xamarin.Forms.View)
			{
				v = (Xamarin.Forms.View)v.Parent;
			}
			//проверка на извращения, когда клик будет приходить на label(не ячейка)
			if (v is Label || v is AbsoluteLayout)
			{
				return v.ClassId;
			}
			return "";
		}

		public static double ToDouble(string st)
		{
			if (st == "" || st == null)
			{
				return 0;
			}
			if (gCultura == null)
			{
				gCultura = new System.Globalization.CultureInfo("en-US");
			}
			// Comma is turned into a dot before parsing, so "12,5" is read as 12.5 if
			// Utils.JustSignes leaves those characters in place.
			return System.Convert.ToDouble(Utils.JustSignes(st, "01234567890-,.").Replace(",", "."), gCultura);
		}


		public static DateTime ToDateTime(string st)
		{
			// Only the exact "dd.MM.yyyy" form is accepted; any other text throws a
			// FormatException.
			return DateTime.ParseExact(st, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
		}

		public static string ToMoney(double sum)
		{
			System.Globalization.CultureInfo russianCulture = new System.Globalization.CultureInfo("ru-RU");
			// "C0" formats as ru-RU currency with no decimal places, so fractional amounts are
			// rounded to whole units.
			return sum.ToString("C0", russianCulture);
		}

		public static int ToInt(string st)
		{
			// The cast truncates toward zero: "7.9" gives 7 and "-7.9" gives -7.
			return (int)ToDouble(st);
		}

		public static bool ToBoolean(string st)
		{
			if (st == "" || st == null)
			{
				return false;
			}
			// Convert.ToBoolean accepts "true" or "false" in any case and throws on other text.
			return System.Convert.ToBoolean(st);
		}

		//дополянем наименование сервера для ссылок на картинки (если нет http://)
		public static string CorrectUrl(string url, bool image = true)
		{
			// Protocol-relative links such as "//host/a.png" get Tools.ImageScheme for images or
			// "https:" otherwise; url must not be null.
			if (url.Length > 2 && url.Substring(0, 2) == "//")
			{
				if (image)
				{
					url = Tools.ImageScheme + url;
				}
				else
				{
					url = "https:" + url;
				}
			}
			return url;
		}

		public static string PhoneMask(string st, bool russianprefix = false)
		{
			st = Utils.JustSignes(st, "+01234567890");
			string res = st;
			int ofs = 0;
			if (russianprefix)
			{
				ofs = 2;
			}
			if (st.Length > 0 + ofs)
			{
				// Each insert position counts the characters already inserted. Example:
				// "9161234567" becomes "(916)123-45-67", and with the prefix "+79161234567"
				// becomes "+7(916)123-45-67".
				res = res.Insert(0 + ofs, "(");
			}
			if (st.Length > 3 + ofs)
			{
				res = res.Insert(4 + ofs, ")");
			}
			if (st.Length > 6 + ofs)
			{
				res = res.Insert(8 + ofs, "-");
			}
			if (st.Length > 8 + ofs)
			{
				res = res.Insert(11 + ofs, "-");
			}
			return res;
		}

		public static Page CurrentPage()
		{
			Page p = null;
			// The top modal page wins over the navigation stack; null is returned when both stacks
			// are empty.
			if (Application.Current.MainPage.Navigation.ModalStack.Count > 0)
			{
				int ofs = Application.Current.MainPage.Navigation.ModalStack.Count - 1;
				p = Application.Current.MainPage.Navigation.ModalStack[ofs];
				return p;
			}
			if (Application.Current.MainPage.Navigation.NavigationStack.Count > 0)
			{
				int ofs = Application.Current.MainPage.Navigation.NavigationStack.Count - 1;
				p = Application.Current.MainPage.Navigation.NavigationStack[ofs];
			}
			return p;
		}

		public static void SpeechPopup(bool show)
		{
			// Requires the current page to be a ContentPage whose Content is an AbsoluteLayout,
			// otherwise the casts throw.
			ContentPage p = (ContentPage)CurrentPage();
			AbsoluteLayout main = (AbsoluteLayout)p.Content;

			if (!show)
			{
				//нужно убрать popup
				View pan = Utils.FindByClassName(main, "speechpopup");
				if (pan == null)
				{
					//и так не найдено
					return;
				}
				//translateto fadeto
				pan.TranslateTo(0, -TopGrid, 250);
				pan.FadeTo(0, 250);
				// The one-shot timer (returning false stops it) removes the panel after the 250 ms
				// slide-up and fade have mostly run.
				Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
				{
					main.Children.Remove(pan);
					return false;
				});
			}
			else
			{
				AbsoluteLayout pan = new AbsoluteLayout();
				pan.ClassId = "speechpopup";
				// Starts one TopGrid height above the screen and transparent so the animations can
				// slide and fade it in.
				pan.TranslationY = -TopGrid;
				pan.Opacity = 0;
				pan.BackgroundColor = Color.FromHex("3d8744");
				AbsoluteLayout.SetLayoutBounds(pan, new Rectangle(0, 0, Width, TopGrid));
				main.Children.Add(pan);

				var tapGestureRecognizer2 = new TapGestureRecognizer();
				tapGestureRecognizer2.Tapped += (object sender, EventArgs e) =>
				{
					if (Tools.isIOS)
					{
						Tools.MessageDialog(MessageDialogType.Info, "Речь", "Вы можете использовать следующие ключевые слова:\r\nУДАЛИТЬ - для удаления введенного текста\r\nИСКАТЬ или ДОБАВИТЬ - для добавления введенного текста в запрос\r\nЗАВЕРШИТЬ или ОТМЕНИТЬ - для завершения режима диктовки", "OK", "");
					}
					if (Tools.isAndroid)
					{
						Tools.MessageDialog(MessageDialogType.Info, "Речь", "Начните говорить после звукового сигнала.\r\nЕсли закончить фразу словом ИСКАТЬ или ДОБАВИТЬ то продиктованный текст сразу будет добавлен в запрос", "OK", "");
					}
				};

				Image img = new Image();
				img.Source = "speechtop.png";
				img.GestureRecognizers.Add(tapGestureRecognizer2);
				AbsoluteLayout.SetLayoutBounds(img, new Rectangle(0, Tools.TopWindow, Tools.Width, Tools.TopGrid - Tools.TopWindow));
				pan.Children.Add(img);

				//translateto fadeto
				pan.TranslateTo(0, 0, 250);
				pan.FadeTo(1, 250);
				// Forces the final opacity and position in case the animations are interrupted.
				Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
				{
					pan.Opacity = 1;
					pan.TranslationY = 0;
					return false;
				});
			}
		}

		//обработка распознанного слова
		public static void OnSpeech(string res, bool fin)
		{
			string ost;

			// Platforms may report the same partial result repeatedly; repeats are ignored.
			if (res == SpeechLastString)
			{
				return;
			}
			SpeechLastString = res;

			int regim = ParceText(res, false, out ost);

			//1 - слово из listcommit - закончить диктовку и вызвать колбэк при его существовании
			//2 - слова cancel
			//3 - продолжить диктовку, нельзя вернуть нулл, тогда не будет продолжения
			//0 - ничего не делать
			if (regim == 1)
			{
				SpeechLastString = "";
				// Ends dictation before the callback runs; SpeechCancel acts only while
				// SpeechRegim is 2.
				SpeechCancel(ost);
				if (SpeechCommit != null)
				{
					SpeechCommit(ost);
				}
			}
			if (regim == 2)
			{
				PlatformApp.SpeechCancel();
				SpeechLastString = "";
				SpeechRegim = 1;
				// Restarts listening after one second with a null layout, so the button, entry and
				// callback found by the earlier SpeechStart are kept.
				Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
				{
					Tools.SpeechStart(null, null);
					return false;
				});
			}
		}

		public static void SpeechCancel(string st)
		{
			if (SpeechRegim == 2)
			{
				Tools.SpeechPopup(false);
				Tools.SpeechRegim = 1;
				PlatformApp.SpeechCancel();
			}
		}

		public static void SpeechStart(AbsoluteLayout al, Action<string> complete)
		{
			// All setup runs inside the platform callback; SpeechRegim becomes 2 there, which is
			// what SpeechCancel checks.
			PlatformApp.SpeechTry((bool res) =>
			{
				Tools.SpeechRegim = 2;
				if (al != null)
				{
					//ищем searchpanel и находим кнопку и поле ввода
					View searchpan = Utils.FindByClassName(al, "searchpan");
					// A search panel takes precedence: its "rightbutton" and "edit" children are
					// used; otherwise the layout's "SpeechBtn" and "Entry" children.
					if (searchpan != null)
					{
						SpeechBtn = (Image)Utils.FindByClassName(searchpan, "rightbutton");
						SpeechEntry = (Entry)Utils.FindByClassName(searchpan, "edit");
					}
					else
					{ //или в AbsoluteLayout стандарт
						SpeechBtn = (Image)Utils.FindByClassName(al, "SpeechBtn");
						SpeechEntry = (Entry)Utils.FindByClassName(al, "Entry");
					}
					SpeechCommit = complete;
				}

				if (Tools.SpeechBtn != null)
				{
					// The platform callback may arrive off the UI thread, so the button image is
					// changed on the main thread.
					Device.BeginInvokeOnMainThread(() =>
					{
						Tools.SpeechBtn.Source = "text_speechoff.png";
					});
				}


				Tools.SpeechCommitList = new List<string>() { "искать", "прекратить", "завершить", "отменить", "добавить", "найти", "ищи", "найди", "добавь" };

				PlatformApp.SpeachStart(Tools.OnSpeech);
			});
		}
	}
}
