/*
 * Static helpers shared across the app: platform flags, theme color strings, screen and font
 * metrics, and UI helpers for photos, popups, a waiting overlay and a picker list. Init sets the
 * platform flags and version. InitSystem runs once a page has real bounds; it sizes fonts and
 * insets and brings the stored menu type and theme choice in Application.Current.Properties up to
 * date. Popups are found by ClassId on children of an AbsoluteLayout: a backdrop "ExPopup_back_"
 * plus a class id, with the popup body ("ExPopup_main" or "ExPopup_main_nojump") added right after
 * it. TakePhoto asks for camera permission and picks a source, and TakePhotoEx passes the image
 * bytes, or null, to the caller's callback.
 */
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using System.IO;
using Brinovo;

namespace Common
{
	public partial class Tools
	{
		/// <summary>
		/// Init sets isAndroid, isIOS and isWindows; InitSystem sets isPad and isIphoneX from the
		/// screen's aspect ratio.
		/// </summary>
		public static bool isPad = false;
		public static bool isAndroid = false;
		public static bool isIOS = false;
		public static bool isHuawei = false;
		public static bool isIphoneX = false;
		public static bool isWindows = false;
		/// <summary>
		/// Waiting reads this flag: when true the overlay gets a spinner, when false it gets a
		/// transparent frame and a loading caption at the bottom instead.
		/// </summary>
		public static bool animationcompleted = true;

		/// <summary>
		/// Theme colors held as hex strings; Waiting passes ColorCaption to Color.FromHex, so a
		/// value must be valid hex by the time it is drawn.
		/// </summary>
		public static bool ColorThemeDark = false;
		public static string ColorBackground = "";
		public static string ColorCaption = "";
		public static string ColorFix = "";
		public static string ColorScrl = "";
		public static string ColorCell = "";
		public static string ColorText = "";
		public static string ColorRight = "";
		public static string ColorGridHeader = "";
		public static string ColorScheme = "";
		public static string ColorSplit = "";
		public static string ColorAlert = "";
		public static string ColorButton = "";
		public static string ColorButtonText = "";
		public static string ColorBigButton = "";
		public static string ColorGrayText = "";
		public static string ColorBackgroundDarker = "";
		public static string ColorDiscount = "";
		public static string ColorCupon = "";
		public static string ColorDiscountEmpty = "";
		public static string ColorPayScheme = "";
		public static string ColorChat1 = "";
		public static string ColorChat2 = "";
		public static string ColorSearchLine = "";

		public static string ColorPopup = "";
		public static string ColorPopupText = "";
		public static string ColorActive = "";

		public static bool isRenlevex = false;
		public static string ColorRenlevexText = "";
		public static string ColorRenlevexGrayText = "";
		public static string ColorRenlevexBackground = "";
		public static string ColorRenlevexBlue = "";
		public static string ColorRenlevexGreen = "";
		public static string ColorRenlevexError = "";
		public static string ColorRenlevexSale = "";
		public static string ColorRenlevexFrame = "";
		public static string ColorRenlevexScheme = "";
		public static string ColorRenlevexMenuButton = "";
		public static string ColorRenlevexMenuButtonText = "";
		public static string ColorRenlevexMenuButtonTextActive = "";
		public static string ColorRenlevexButtonDot = "";
		public static string ColorRenlevexInputButtonText = "";
		public static string ColorRenlevexButtonGray = "";
		public static string ColorRenlevexButtonDisabled = "";
		public static string ColorRenlevexSeparator = "";
		public static string ColorRenlevexDiscount = "";
		public static string ColorRenlevexCupon = "";
		public static string ColorRenlevexAlert = "";
		public static string ColorRenlevexMessage = "";
		public static string ColorRenlevexMessageUnreaded = "";
		/// <summary>
		/// Read-only aliases that return the current Renlevex values, so they always follow any
		/// change to them.
		/// </summary>
		public static string ColorLebedevFrame { get { return ColorRenlevexFrame; } }  // прежнее имя дизайна Renlevex
		public static string ColorLebedevBackground { get { return ColorRenlevexBackground; } }
		
		public static string ImageScheme = "http:";

		/// <summary>
		/// Chart palette of seven hex colors written without a leading '#'.
		/// </summary>
		public static string[] MyColor = { "C0392B", "9B59B6", "F1C40F", "3498DB", "D35400", "27AE60", "E74C3C" };

		// имена MAUI-версии: цвет графика по кругу MyColor, popup во всю ширину, таймер и поток - Device
		public static string NextColor(int i)
		{
			// Cycles through the palette by index, e.g. i = 9 gives 9 % 7 = 2, which is "F1C40F";
			// i must not be negative, or the index goes out of range.
			return MyColor[i % MyColor.Length];
		}

		public static int PopupWidth()
		{
			// Popups take the full screen width that InitSystem computed.
			return Width;
		}

		public static void StartTimer(TimeSpan interval, Func<bool> callback)
		{
			// The callback runs on each tick for as long as it returns true; returning false stops
			// the timer.
			Device.StartTimer(interval, callback);
		}

		public static void InMainThread(Action action)
		{
			// Queues the action on the UI thread and returns without waiting for it to run.
			Device.BeginInvokeOnMainThread(action);
		}

		public static void DebugWriteLine(string st)
		{
			PlatformApp.OutputDebugString(st);
		}

		public static int SpeechRegim = 0;

		public static void TakePhoto(AbsoluteLayout main, Action<byte[]> fin)
		{
			// The permission result comes back to an async callback, so the source choice happens
			// after the user answers the system prompt.
			PlatformApp.CamPermission(async (result) =>
			{
				if (result)
				{
					// The media plugin has to be initialized before its capability flags can be
					// read.
					await CrossMedia.Current.Initialize();
					var mn = new List<Dictionary<string, object>>();
					if (CrossMedia.Current.IsCameraAvailable && CrossMedia.Current.IsTakePhotoSupported)
					{
						mn.Add(new Dictionary<string, object> { { "caption", "Новая фотография" }, { "image", "pop_photo.png" } });
					}
					if (CrossMedia.Current.IsPickPhotoSupported)
					{
						mn.Add(new Dictionary<string, object> { { "caption", "Из альбома" }, { "image", "pop_image.png" } });
					}

					// Neither camera nor gallery is available, so the user gets an error and the
					// callback is never invoked.
					if (mn.Count == 0)
					{
						Tools.MessageDialog(MessageDialogType.Error, "Фотография", "Ваше устройство не умеет работать с фотографиями", "OK", "", null);
						return;
					}

					// With only one source available, the choice popup is skipped and that source
					// opens right away.
					if (mn.Count == 1 && Tools.DicValueString(mn[0], "caption") == "Новая фотография")
					{
						TakePhotoEx(1, fin);
						return;
					}
					if (mn.Count == 1 && Tools.DicValueString(mn[0], "caption") == "Из альбома")
					{
						TakePhotoEx(2, fin);
						return;
					}

					// Reached only when both sources are supported; each button closes the popup
					// before it starts the capture.
					var pop = new TornevioPopup("PhotoCard", main, "Фотография", Tools.ColorRenlevexFrame, true, true, false);
					pop.MainScroll.ChildAddSpace(10);
					pop.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Камера", Tools.Width - 20, (o, e) =>
					{
						pop.Close();
						TakePhotoEx(1, fin);
					}), 10);
					pop.MainScroll.ChildAddSpace(10);
					pop.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Из альбома", Tools.Width - 20, (o, e) =>
					{
						pop.Close();
						TakePhotoEx(2, fin);
					}), 10);
					pop.MainScroll.ChildAddSpace(10);
					pop.Show();
				}
				else
				{
					Tools.MessageDialog(MessageDialogType.Error, "Камера", "Не удалось получить разрешение на работу с камерой. Проверьте разрешения в программе Настройка!", "OK", "", null);
				}
			});
		}

		/// <summary>
		/// Flag 1 opens the camera and flag 2 the gallery; any other flag leaves file null and ends
		/// in fin(null). Because the method is async void, every error is caught here and turned
		/// into a dialog.
		/// </summary>
		static async void TakePhotoEx(int flag, Action<byte[]> fin)
		{
			try
			{
				MediaFile file = null;

				if (flag == 1)
				{
					file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
					{
						SaveToAlbum = false,//сохранять в альбом
						RotateImage = true,//исправлять ориентацию по изображению
						CompressionQuality = 80//до 80% сжимать рисунок
					});
				}
				if (flag == 2)
				{
					file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
					{
						RotateImage = true,//исправлять ориентацию по изображению
						CompressionQuality = 80//до 80% сжимать рисунок
					});
				}

				// A cancelled camera or picker returns null, and the caller is sent null.
				if (file == null)
				{
					fin(null);
					return;
				}
				byte[] st = null;
				using (var memoryStream = new MemoryStream())
				{
					// The whole image stream is copied into memory, and the callback gets the byte
					// array.
					file.GetStream().CopyTo(memoryStream);
					st = memoryStream.ToArray();
					fin(st);
					return;
				}
			}
			catch (Exception ex)
			{
				// Here fin(null) is called from the dialog's close callback, so the caller hears
				// about the failure only after the message is dismissed.
				Tools.MessageDialog(MessageDialogType.Error, "Фотография", ex.Message, "", "", (b) =>
				{
					fin(null);
				});
			}
		}

		public static string NoHtml(string st)
		{
			// Turns <br> into CRLF and strips only this exact font tag and </b>; any other markup
			// stays in the text, and the result is trimmed.
			return st.Replace("<br>", "\r\n").Replace("<font size=\"-1\" color=\"maroon\">", "").Replace("</b>", "").Trim();
		}

		public static string FirstUpChar(string st)
		{
			// Upper-cases only the first character using the current culture, e.g. "abc" becomes
			// "Abc"; null or empty input comes back unchanged.
			if (st != null && st.Length > 0)
				st = st[0].ToString().ToUpper() + st.Substring(1, st.Length - 1);
			return st;
		}

		/****************************************************************************/
		/// <summary>
		/// Проверка создан ли попап по имени класса
		/// </summary>
		/// <param name="parent">главное поле родителя</param>
		/// <param name="classid">имя класса без префикса ExPopup</param>
		/// <returns></returns>
		public static bool TornevioPopupCheck(AbsoluteLayout parent, string classid)
		{
			// A popup counts as open while its backdrop, named from the class id, is still among
			// the layout's children.
			if (Utils.FindByClassName(parent, "ExPopup_back_" + classid) != null)
				return (true);
			return (false);
		}

		/// <summary>
		/// Закрывает popup по имени класса (фон и сам popup, добавленный за ним)
		/// </summary>
		public static void TornevioPopupClose(View parent, string classid)
		{
			// The parent must be an AbsoluteLayout, or the cast throws.
			var p = (AbsoluteLayout)parent;
			View back = Utils.FindByClassName(p, "ExPopup_back_" + classid);
			if (back == null)
				return;
			// The index is taken before the backdrop is removed, so it then points to the next
			// sibling, the popup body. For children [X, back, main], i = 1, and after the removal
			// main sits at index 1.
			int i = p.Children.IndexOf(back);
			p.Children.Remove(back);
			if (i < p.Children.Count && (p.Children[i].ClassId == "ExPopup_main" || p.Children[i].ClassId == "ExPopup_main_nojump"))
				p.Children.RemoveAt(i);
		}

		/****************************************************************************/
		/// <summary>
		/// Определяет изменение высоты клавиатуры и подьезжает вверх
		/// Элемент должен иметь класс ExPopup_main !!!
		/// </summary>
		/// <param name="main">AbsoluteLayout родительский</param>
		public static void PopupMessageKeyboardShow(AbsoluteLayout main, bool show)
		{
			// Only children with ClassId "ExPopup_main" move; "ExPopup_main_nojump" popups stay in
			// place. A 300-pixel keyboard gives dy = -300, so the popup starts at y = -300 with
			// height Height - 300.
			foreach (var fc in main.Children)
				if (fc.ClassId == "ExPopup_main")
					if (show)
					{
						int dy = -PlatformApp.KeyboardHeight();
						PlatformApp.OutputDebugString("Keyboard_SHOW: " + dy);
						AbsoluteLayout.SetLayoutBounds(fc, new Rectangle(0, dy, Tools.Width, Tools.Height + dy));
						// The popup's inner scroll view is reset to the top whenever the popup
						// shifts up.
						var sc = (RScrollView)Utils.FindByClassName(Utils.FindByClassName(fc, "ExPopup_body"), "ExPopup_scrl");
						if (sc != null && sc.ScrollY > 0)
							sc.ScrollToAsync(0, 0, false);
					}
					else
						AbsoluteLayout.SetLayoutBounds(fc, new Rectangle(0, 0, Tools.Width, Tools.Height));
		}

		/********************************************************************/
		/// <summary>
		/// Быстрый вывод ожидания.
		/// Требуется поле main типа AbsoluteLayout!
		/// </summary>
		/// <param name="cpage">страница</param>
		/// <param name="show">true - вывести полупрозрачный экран с анимацией</param>
		public static void Waiting(ContentPage cpage, bool show = true)
		{
			try
			{
				// The page content must be an AbsoluteLayout holding a child named "main"; any
				// cast failure is caught below and logged.
				if (cpage == null)
					return;
				AbsoluteLayout main = ((AbsoluteLayout)cpage.Content).FindByName<AbsoluteLayout>("main");
				if (main == null)
					return;

				View vw = Utils.FindByClassName(main, "WaitingMain");
				if (show)
				{
					// A second show call does nothing while an overlay is already up, so overlays
					// never stack.
					if (vw != null)
						return;

					AbsoluteLayout al = new AbsoluteLayout();
					al.ClassId = "WaitingMain";
					AbsoluteLayout.SetLayoutBounds(al, new Rectangle(0, 0, Tools.Width, Tools.Height));
					al.BackgroundColor = Color.FromRgba(0, 0, 0, 0.3);
					// A tap on the overlay or the frame asks whether to stop the operation; when
					// the dialog callback reports true, the pending HTTP request is dropped.
					var tg = new TapGestureRecognizer();
					tg.Tapped += async (sender, e) =>
					{
						MessageDialog(MessageDialogType.Question, "Прерывание запроса", "Хотите прервать операцию?", "Нет", "Да", new Action<bool>((b)=> 
						{
							if (b)
								Utils.DropHttpRequest();
						}));
					};
					Frame fr = new Frame();
					fr.GestureRecognizers.Add(tg);
					fr.CornerRadius = 20;
					// A 120x120 box centered on screen, e.g. Width 360 gives x = 120.
					AbsoluteLayout.SetLayoutBounds(fr, new Rectangle((Width - 120) / 2, (Height - 120) / 2, 120, 120));
					fr.BackgroundColor = Color.FromRgba(0, 0, 0, 0.5);

					// With animationcompleted false, the frame is transparent and only the bottom
					// caption shows that loading is under way.
					if (!animationcompleted)
						fr.Opacity = 0;
					al.Children.Add(fr);

					if (!animationcompleted)
					{
						ToLogString("Waiting show4", false);
						LPLabel lb = new LPLabel();
						lb.Text = "Идет загрузка данных ...";
						lb.FontSize = FontSmall;
						lb.HorizontalTextAlignment = TextAlignment.Center;
						lb.VerticalTextAlignment = TextAlignment.Center;
						AbsoluteLayout.SetLayoutBounds(lb, new Rectangle(0, Height - 40, Tools.Width, 40));
						lb.TextColor = Color.FromHex(Tools.ColorCaption);

						al.Children.Add(lb);
					}

					al.GestureRecognizers.Add(tg);
					main.Children.Add(al);

					if (animationcompleted)
					{
						ActivityIndicator ai = new ActivityIndicator();
						ai.Color = Color.White;
						// A 50x50 spinner centered on screen, inside the area of the 120x120
						// frame.
						AbsoluteLayout.SetLayoutBounds(ai, new Rectangle((Width - 50) / 2, (Height - 50) / 2, 50, 50));
						ai.IsRunning = true;
						al.Children.Add(ai);
					}

				}
				else
				{
					// Hiding removes the overlay if one is present; if none is, the call does
					// nothing.
					if (vw != null)
						main.Children.Remove(vw);
				}
			}
			catch (Exception e)
			{
				Tools.ToLogString("Waiting exception:" + e.Message, false);
			}

		}

		public static void PopupPicker(ContentPage pg, string caption, List<Dictionary<string, object>> list, string keyfield, string namefield,
			Action<Dictionary<string, object>> fin, string value = null)
		{
			// Unlike Waiting, this uses the page content itself as the host layout rather than
			// searching it for "main".
			AbsoluteLayout main = (AbsoluteLayout)pg.Content;
			var pop = new TornevioPopup("picker", main, caption, "FFFFFF", true, true, false);
			foreach (var dic in list)
			{
				// An item starts checked when its key string equals value.
				bool ck = value == Tools.DicValueString(dic, keyfield);
				pop.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(dic), 
					new Dictionary<string, object>
					{
						{"caption", DicValueString(dic, namefield)},
						{"captionstyle","Bold" },
						{"checked", ck}
					},
					false, (st, o3, ss)=> 
					{
						// Tapping rebuilds every cell so that only the tapped item shows the
						// check; each handler captures its own dic.
						pop.MainScroll.ChildClear(true);
						foreach (var dic2 in list)
						{
							pop.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(dic2),
								new Dictionary<string, object>
								{
									{"caption", DicValueString(dic2, namefield)},
									{"captionstyle","Bold" },
									{"checked", ((DicValueString(dic, keyfield) == DicValueString(dic2, keyfield)))}
								}), 0);
						}
						// The 300 ms delay lets the new check mark show before fin gets the chosen
						// item and the popup closes; returning false runs this only once.
						Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
						{
							fin(dic);
							pop.Close();
							return false;
						});
					}),0);
			}
			pop.MainScroll.ChildAddSpace(20);
			pop.Show();
		}

		public static void Init()
		{
			// Platform flags come from comparing the runtime platform name, and the version comes
			// from the platform layer.
			isAndroid = Device.RuntimePlatform == "Android";
			isIOS = Device.RuntimePlatform == "iOS";
			isWindows = Device.RuntimePlatform == "UWP";

			version = PlatformApp.GetVersion();
		}

		/// <summary>
		/// Загружается после основного init. Определяет главные размеры шрифтов при запуске
		/// </summary>
		/// <param name="page"></param>
		public static void InitSystem(Xamarin.Forms.Page page)
		{

			// The page must already be laid out; with Width 0 the font fitting below is skipped
			// and the system named sizes are kept.
			Width = (int)page.Bounds.Width;
			Height = (int)page.Bounds.Height;
			FontLarge = (int)Device.GetNamedSize(NamedSize.Large, typeof(Label));
			FontMedium = (int)Device.GetNamedSize(NamedSize.Medium, typeof(Label));
			FontSmall = (int)Device.GetNamedSize(NamedSize.Small, typeof(Label));
			if (Width > 0)
			{
				// Goes from FontMedium down to 12 and picks the first size at which this
				// 43-character line fits the screen width, skipping the current FontSmall. The
				// scale is then set as i, i + 4, i + 8; e.g. if 14 fits, the sizes are 14, 18 and
				// 22. If no size fits, the named sizes stay.
				string st = "0000000000000000000000000000000000000000000";
				for (int i = FontMedium; i >= 12; i--)
				{
					Size ss = PlatformApp.StringSize(st, "Arial", i, 1000);
					if (ss.Width <= Width && i != FontSmall)
					{
						FontSmall = i;
						FontMedium = i + 4;
						FontLarge = i + 8;
						break;
					}
				}
			}
			// The second small size is about 95% of FontSmall but at least 2 points smaller, e.g.
			// 14 * 0.95 = 13.3 truncates to 13, which is only 1 point off, so it drops to 12.
			FontSmall2 = (int)(FontSmall * 0.95);
			if (Math.Abs(FontSmall - FontSmall2) <= 1)
				FontSmall2--;
			lFontSmall = (int)(FontSmall * 0.93);
			lFontSmall2 = (int)(FontSmall2 * 0.93);
			lFontMedium = (int)(FontMedium * 0.93);
			lFontLarge = (int)(FontLarge * 1.1);

			EntryHeight = PlatformApp.EntryHeight();

			// Aspect ratio decides the device class: 375/812 ≈ 0.46 on iOS sets isIphoneX, and
			// 768/1024 = 0.75 sets isPad.
			isIphoneX = ((double)Width / Height) < 0.66 && isIOS;
			isPad = ((double)Width / Height) > 0.66;
			ScreenStatusHeight = PlatformApp.ScreenStatusHeight();

			// iOS gets a larger top inset, and screens narrower than 0.56 also get a bottom inset:
			// 375/812 ≈ 0.46 gives 40 and 20, while 375/667 ≈ 0.562 keeps 20 and 0. The grid
			// starts 50 below the top inset.
			TopWindow = 10;
			BottomWindow = 0;
			if (Device.RuntimePlatform =="iOS")	// задумка для того, чтоб в .Net картинка меню была на 20 пиксилей выше
			{
				TopWindow = 20;
				if (((double)Width / Height) < 0.56)
				{
					TopWindow = 40;
					BottomWindow = 20;
				}
			}
			TopGrid = TopWindow + 50;

			// A stored menu type below 4 is moved up by 3 (e.g. 2 becomes 5), and the
			// "newmenuscheme" key makes this happen once. On first launch menu type 6 is stored.
			// Saves are not awaited.
			if (Application.Current.Properties.ContainsKey("menutype"))
			{
				App.gMenutype = ToInt(Application.Current.Properties["menutype"].ToString());
				// Обновление на новый вид меню
				if (App.gMenutype < 4 && !Application.Current.Properties.ContainsKey("newmenuscheme"))
				{
					App.gMenutype += 3;
					Application.Current.Properties["menutype"] = App.gMenutype;
					Application.Current.Properties["newmenuscheme"] = true;
					Application.Current.SavePropertiesAsync();
					var pg = Tools.CurrentPage();
					if (pg != null)
						pg.DisplayAlert("Внешний вид", "Уважаемый пользователь! Попробуйте наш новый интерфейс программы. Если он покажется вам неудобным, " +
							"вы всегда можете вернуться к старому через раздел \"Личный кабинет\" > \"Внешний вид\".", "OK");
				}
			}
			else
			{
				App.gMenutype = 6;
				Application.Current.Properties["menutype"] = 6;
				Application.Current.SavePropertiesAsync();
			}

			// Так как в запросе пишется только если меняется значение, пользователи ios/android могут остаться со светлой/темной темой
			bool update = false;
			// The stored theme is reconciled when none is recorded or when it no longer matches
			// the system's dark mode.
			if (!Application.Current.Properties.ContainsKey("forcescheme"))
				update = true;
			if (Application.Current.Properties.ContainsKey("forcescheme") && PlatformApp.IsDarkMode() && Application.Current.Properties["forcescheme"].ToString() == "LIGHT")
				update = true;
			if (Application.Current.Properties.ContainsKey("forcescheme") && !PlatformApp.IsDarkMode() && Application.Current.Properties["forcescheme"].ToString() == "DARK")
				update = true;
			if (update)
			{
				// Dark mode switches to menu type 4 unless the type is already 1 or 4; light mode
				// moves types 1 and 4 to 6. Only these branches write "forcescheme".
				if (PlatformApp.IsDarkMode() && (App.gMenutype != 1 && App.gMenutype != 4))
				{
					App.gMenutype = 4;
					Application.Current.Properties["forcescheme"] = "DARK";
					Application.Current.Properties["menutype"] = 4;
					Application.Current.SavePropertiesAsync();
				}
				if (!PlatformApp.IsDarkMode())
				{
					if (App.gMenutype == 1 || App.gMenutype == 4)
					{
						App.gMenutype = 6;
						Application.Current.Properties["forcescheme"] = "LIGHT";
						Application.Current.Properties["menutype"] = 6;
						Application.Current.SavePropertiesAsync();
					}
				}
			}

			// Menu type 1 is replaced by 3 with a notice to the user, and HelpCheckSave records
			// the "startcircle" key that HelpCheck looks for.
			if (!HelpCheck("startcircle"))
			{
				if (App.gMenutype == 1)
				{
					App.gMenutype = 3;
					Application.Current.Properties["menutype"] = 3;
					Application.Current.SavePropertiesAsync();
					var pg = Tools.CurrentPage();
					if (pg != null)
						pg.DisplayAlert("Внешний вид", "Уважаемый пользователь! В связи с добавлением нового функционала мы отказались от \"круглого\" стартового экрана. Другой внешний вид программы вы можете выбрать в разделе Личный кабинет > Внешний вид.", "OK");
				}
				HelpCheckSave("startcircle");
			}
		}
	}
}
