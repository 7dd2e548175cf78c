/*
 * Shows the user's balances per contract, with payment and refund actions, in one of three modes
 * that Prepare picks before the page is shown. Mode 1 is the balance tab and mode 2 follows an
 * order payment; both load the balance list in OnAppearing and build the table in OnBalanceOk.
 * Mode 3 is a refund form built in Prepare from a refund option passed in by another instance of
 * this page. Action cells carry a JSON dictionary as their cell key. OnPay, OnPayService and
 * OnRefundDo parse that key back to build their requests, so no list lookup is needed. gDic holds
 * the mode 2 or 3 input, and in mode 3 it also holds the refund sum the user edits.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using System;
using System.Collections.Generic;
using Common;
using Application = Xamarin.Forms.Application;
using System.Linq;

namespace Brinovo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Balance : ContentPage
	{
		/// <summary>
		/// Mode set by Prepare: 1 balance tab, 2 after paying for an order, 3 refund form. It stays
		/// 0 until Prepare runs, and then OnAppearing loads nothing.
		/// </summary>
		int gflag = 0;
		List <Dictionary<string, Object>> BalanceList = null;
		/// <summary>
		/// Parsed from Prepare's string in modes 2 and 3. In mode 3 OnChange also writes edited
		/// values into it under their cell keys, such as "sum".
		/// </summary>
		Dictionary<string, Object> gDic = null;
		/// <summary>
		/// Set only in mode 2 so the thank-you step runs on the first successful load, not on the
		/// reloads OnAppearing triggers after returning from a payment page.
		/// </summary>
		Boolean firstshow = false;
		/// <summary>
		/// Mode 2 ignores swipes. In other modes the gesture goes to App.OnSwipe, and its
		/// completion callback closes the window only in mode 1.
		/// </summary>
		void OnSwipe(object sender, PanUpdatedEventArgs e)
		{
			if (gflag == 2) return;
			App.OnSwipe(this, sender, e, delegate (Object sender2, EventArgs e2)
			{
				if (gflag == 1) App.CloseWindow(this, "", false);
			});
		}
		public Balance ()
		{
			InitializeComponent ();
			Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(this.On<iOS>(), UIModalPresentationStyle.FullScreen);
			NavigationPage.SetHasNavigationBar(this, false);
			balanceG.RowDeviderHide = true;
			balanceG.HeaderHide = true;
			balanceG.FooterHide = true;
			// Bounds in Resize depend on Width and Height, so the layout is recalculated on every
			// size change.
			SizeChanged += (object sender, EventArgs e) => { Resize(); };
		}
		void Resize()
		{
			App.SwipeResize(this);
			int butHeight = 0;
			// The extra 65 units at the bottom are reserved only in mode 1 with menu scheme 2.
			// Example: Height 800, TopGrid 100, BottomWindow 20 gives a grid height of
			// 800-100-65-20=615.
			if (gflag == 1 && App.gMenuScheme == 2) butHeight = 65;
			App.AlignCaption(back, caption);
			AbsoluteLayout.SetLayoutBounds(balanceG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - butHeight - Tools.BottomWindow));
			App.TopMenuInit(main, this, caption);
			caption.Text = "Баланс";
			// butHeight is always 0 here because only mode 1 sets it. For an Auto refund, a
			// 50-high bar (main2) is placed at the bottom for the refund button, and the grid is
			// shortened to match. Example: Height 800, BottomWindow 20 puts the bar at y=730 with
			// height 70. App.ImageButton is called again on each resize with the current width.
			if (gflag == 3)
			{
				if (Tools.DicValueString(gDic, "Type") == "Auto")
				{
					AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, Height - 50 - butHeight - Tools.BottomWindow, Width, 50 + Tools.BottomWindow));
					AbsoluteLayout.SetLayoutBounds(balanceG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - 50 - Tools.BottomWindow));
					App.ImageButton(main2, "btn", "Вернуть деньги", Tools.FontMedium, new Rectangle(10, 5, Width - 20, 40), OnRefundFinish, true);
				}
				else AbsoluteLayout.SetLayoutBounds(balanceG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - Tools.BottomWindow));
			}
		}
		/// <summary>
		/// Must be called before the page appears, because OnAppearing and Resize branch on gflag.
		/// st is a JSON string used in modes 2 and 3, and pshot is the screenshot handed to the
		/// swipe background. main2 starts hidden, and only an Auto refund shows it.
		/// </summary>
		public void Prepare(int flag, String st, byte[] pshot)
		{
			gflag = flag;
			main2.IsVisible = false;
			App.UpdateColor(main, "cap_back.png");
			App.SwipePrepare(swipeback, pshot);
			if (gflag == 1)
			{
				caption.Text = "Баланс";
				App.PrepareTab(this, main, null, back, balanceG);
			}
			if (gflag == 2)
			{
				firstshow = true;
				caption.Text = "Оплата заказа";
				gDic = Utils.DictFromString(st);
			}
			// Mode 3 builds its table here from gDic with no server request. Auto refunds get an
			// explanation and an editable sum. Other types get two cells, print questionnaire and
			// send questionnaire, and both go to OnRefundAnketa, which tells them apart by cell
			// key.
			if (gflag == 3)
			{
				App.UpdateColor(main, "cap_close.png");
				caption.Text = "Возврат средств";
				gDic = Utils.DictFromString(st);
				TableSection row = new TableSection();
				row.Add(Tools.HeaderCell("Возврат средств"));
				if (Tools.DicValueString(gDic, "Type") == "Auto")
				{
					row.Add(App.NewCell(1, "text", new Dictionary<string, object> {
						{ "caption", "Средства будут возвращены на ту карту, с которой была осуществлена оплата" }
					}, false, true));
					row.Add(Tools.EditCell(3, "sum", new Dictionary<string, object> {
						{ "prefix", "Сумма возврата" },
						{ "value", Tools.DicValueString(gDic, "Available") },
						{ "textColor", Tools.ColorRight },
						{ "keyboard", "number" },
						{ "splitter", true }
					}, null, OnChange));
					main2.IsVisible = true;
				}
				else
				{
					row.Add(App.NewCell(1, "text", new Dictionary<string, object> {
						{ "caption", "Вам необходимо распечатать анкету, заполнить ее, подписать, сфотографировать и отправить в офис." }
					}, false, true));
					row.Add(App.NewCell(1, "anketa", new Dictionary<string, object> {
						{ "caption", "Распечатать анкету" },
						{ "splitter", true }
					}, true, true, OnRefundAnketa));
					row.Add(App.NewCell(1, "sendanketa", new Dictionary<string, object> {
						{ "caption", "Отправить анкету в офис" },
						{ "splitter", true }
					}, true, true, OnRefundAnketa));
					main2.IsVisible = false;
				}
				balanceG.Root.Add(row);
				// Seeds the sum with Available, so OnRefundFinish sends the full available amount
				// if the field is never edited. OnChange overwrites it on edit.
				gDic["sum"] = Tools.DicValueString(gDic, "Available");
			}
		}
		/// <summary>
		/// Stops the spinner first. If App.CheckAuthorize returns true, the error dialog is
		/// skipped.
		/// </summary>
		async void Error(String message)
		{
			Tools.Waiting(this, false);

			if (await App.CheckAuthorize(main, this, null)) return;
			App.MessageDialog(this, "Ошибка", App.Message(message));
		}
		/// <summary>
		/// A non-empty Message in the response is treated as a failure and routed to Error.
		/// Otherwise the table is cleared and rebuilt with one section per Items entry.
		/// </summary>
		async void OnBalanceOk(String message)
		{
			Tools.Waiting(this, false);
			Dictionary<string, Object> result = Utils.DictFromString(message);
			if (Tools.DicValueString(result, "Message") != "")
			{
				Error(Tools.DicValueString(result, "Message"));
				return;
			}
			balanceG.Root.Clear();
			BalanceList = Utils.DatasetFromString(Tools.DicValueString(result, "Items"));
			// A null list shows the empty-balance notice in any mode, but an empty list does so
			// only in mode 1. In mode 2 an empty list leaves the table empty and still reaches the
			// thank-you step. On Android an extra empty cell precedes the notice.
			if (BalanceList == null || (BalanceList.Count == 0 && gflag == 1))
			{
				var row = new TableSection();
				if (Tools.isAndroid) row.Add(Tools.EmptyCell(1));
				row.Add(App.NewCell(1, "empty", new Dictionary<string, object>
				{
					{ "detail", "Ваш баланс нулевой. Скорее всего Вы еще не сделали ни одного заказа." }
				}, false, false));
				balanceG.Root.Add(row);
				return;
			}
			int first = 0;
			foreach (Dictionary<string, Object> data in BalanceList)
			{
				first++;
				var row = new TableSection();
				// The header prefers the office name looked up by OfficeId, with the company name
				// as detail. If the lookup gives an empty name, the company name becomes the
				// caption and the detail is blank. A closed office replaces the detail with an
				// alert-coloured notice.
				String CompanyName = Tools.DicValueString(App.OfficeFromId(Tools.DicValueString(data, "OfficeId")), "OfficeName");
				String Caption = Tools.DicValueString(data, "CompanyName");
				if (CompanyName == "")
				{
					CompanyName = Tools.DicValueString(data, "CompanyName");
					Caption = "";
				}
				String topmargin = "";
				if (first>0) topmargin = "20";
				if (Tools.ToBoolean(Tools.DicValueString(data, "isOfficeClosed")))
					row.Add(Tools.ExCell("header", new Dictionary<string, object>
					{
						{ "caption", CompanyName },
						{ "captionstyle", "bigbold" },
						{ "detail", "Офис закрыт" },
						{ "detailstyle", "bold" },
						{ "detailcolor", Tools.ColorAlert },
						{ "topmargin", topmargin }
					}));
				else row.Add(Tools.ExCell("header", new Dictionary<string, object>
				{
					{ "caption", CompanyName },
					{ "captionstyle", "bigbold" },
					{ "detail", Caption },
					{ "topmargin", topmargin },
				}));

				// Each balance line shows its id as the caption and its name as the bold
				// right-hand value.
				foreach (Dictionary<string, Object> data2 in Utils.DatasetFromKeyString(Tools.DicValueString(data, "Balance")))
				{
					row.Add(App.NewCell(1, Tools.DicValueString(data2, "id"), new Dictionary<string, object>
					{
						{ "caption", Tools.DicValueString(data2, "id") },
						{ "right", Tools.DicValueString(data2, "name") },
						{ "rightstyle", "BigBold" },
						{ "splitter", true }
					}, false, false));
				}
				if (Tools.DicValueString(data, "PaymentMethods") != "")
				{
					foreach (Dictionary<string, Object> meth in Utils.DatasetFromString(Tools.DicValueString(data, "PaymentMethods")))
					{
						int PaymentType = Tools.DicValueInt(meth, "PaymentType");
						// Types 2, 3, 6 and 7 each get a cell with their own image. Only 3, 6 and
						// 7 are tappable and go to OnPay, while type 2 is display only. ContractId
						// is copied into the method before it is serialised as the cell key,
						// because OnPay builds its URL from it.
						if (PaymentType == 2 || PaymentType == 3 || PaymentType==6 || PaymentType==7)
						{
							meth["ContractId"] = Tools.DicValueString(data, "ContractId");
							String pay_image = "";
							if (PaymentType == 2) pay_image = "pay_bank.png";
							if (PaymentType == 3) pay_image = "pay_card.png";
							if (PaymentType == 6) pay_image = "pay_sbp.png";
							if (PaymentType == 7) pay_image = "pay_sber.png";
							if (PaymentType == 3 || PaymentType == 6 || PaymentType == 7) row.Add(App.NewCell(1, Utils.JsonFromObject(meth), new Dictionary<string, object>
							{
								{ "caption", Tools.DicValueString(meth, "PaymentName") },
								{ "detail", Tools.DicValueString(meth, "Comment") },
								{ "image", pay_image },
								{ "splitter", true }
							}, true, false, OnPay));
							else row.Add(App.NewCell(1, Utils.JsonFromObject(meth), new Dictionary<string, object>
							{
								{ "caption", Tools.DicValueString(meth, "PaymentName") },
								{ "detail", Tools.DicValueString(meth, "Comment") },
								{ "image", pay_image },
								{ "splitter", true }
							}, false, false));
						}
						// Type 4 also carries Sum (from DebtDifference) and CompanyName for the
						// payment sheet. A cell appears only when gPayServiceEnabled is set and
						// PaymentId matches the running platform (57 on iOS, 58 on Android);
						// otherwise nothing is added.
						if (PaymentType == 4)
						{
							meth["ContractId"] = Tools.DicValueString(data, "ContractId");
							meth["Sum"] = Tools.DicValueString(data, "DebtDifference");
							meth["CompanyName"] = Tools.DicValueString(data, "CompanyName");
							if (Common.Tools.DicValueString(meth,"PaymentId")== "57" && Common.Tools.isIOS && App.gPayServiceEnabled) row.Add(App.NewCell(1, Utils.JsonFromObject(meth),
							new Dictionary<string, object>
							{
								{ "caption", Tools.DicValueString(meth, "PaymentName") },
								{ "detail", Tools.DicValueString(meth, "Comment") },
								{ "image", "pay_apple.png" },
								{ "splitter", true }
							}, true, false, OnPayService));
							if (Common.Tools.DicValueString(meth, "PaymentId") == "58" && Common.Tools.isAndroid && App.gPayServiceEnabled) row.Add(App.NewCell(1, Utils.JsonFromObject(meth),
							new Dictionary<string, object>
							{
								{ "caption", Tools.DicValueString(meth, "PaymentName") },
								{ "detail", Tools.DicValueString(meth, "Comment") },
								{ "image", "pay_google.png" },
								{ "splitter", true }
							}, true, false, OnPayService));
						}
					}
				}
				// Refund options are fetched with a separate request per refundable contract. The
				// callback adds cells to this section after it has already been added to the table
				// below. A response for which App.Message returns text is ignored. Each Auto,
				// Cashless or Cash block present adds a cell keyed by its JSON plus Type and
				// ContractId, which OnRefundDo hands to a new page.
				if (Tools.ToBoolean(Tools.DicValueString(data, "CanRefund")))
				{
					Utils.GetUrlContent($"{Tools.urlroot2}Balance/Refund/{Tools.DicValueString(data, "ContractId")}", delegate (String st)
					{
						if (App.Message(st) != "") return;
						Dictionary<string, Object> result2 = Utils.DictFromString(st);
						if (Tools.DicValueString(result2, "Auto") != "")
						{
							var d = Utils.DictFromString(Tools.DicValueString(result2, "Auto"));
							d["Type"] = "Auto";
							d["ContractId"] = Tools.DicValueString(data, "ContractId");
							row.Add(App.NewCell(1, Utils.JsonFromObject(d), new Dictionary<string, object>
							{
								{ "caption", "Возврат на карту" },
								{ "detail", "Максимальная сумма возврата " + Tools.DicValueString(d, "AvailableStr") },
								{ "image", "pay_card.png" },
								{ "splitter", true }
							}, true, false, OnRefundDo));
						}
						if (Tools.DicValueString(result2, "Cashless") != "")
						{
							var d = Utils.DictFromString(Tools.DicValueString(result2, "Cashless"));
							d["Type"] = "Cashless";
							d["ContractId"] = Tools.DicValueString(data, "ContractId");
							row.Add(App.NewCell(1, Utils.JsonFromObject(d), new Dictionary<string, object>
							{
								{ "caption", "Возврат безналом" },
								{ "detail", "Максимальная сумма возврата " + Tools.DicValueString(d, "AvailableStr") },
								{ "image", "pay_cashless.png" },
								{ "splitter", true }
							}, true, false, OnRefundDo));
						}
						if (Tools.DicValueString(result2, "Cash") != "")
						{
							var d = Utils.DictFromString(Tools.DicValueString(result2, "Cash"));
							d["Type"] = "Cash";
							d["ContractId"] = Tools.DicValueString(data, "ContractId");
							row.Add(App.NewCell(1, Utils.JsonFromObject(d), new Dictionary<string, object>
							{
								{ "caption", "Возврат наличными" },
								{ "detail", "Максимальная сумма возврата " + Tools.DicValueString(d, "AvailableStr") },
								{ "image", "pay_cash.png" },
								{ "splitter", true }
							}, true, false, OnRefundDo));
						}
					}, Error, App.Maintoken);

				}
				balanceG.Root.Add(row);
			}
			// Runs once per mode 2 page after the first load and raises OrderAddAfterPay. On iOS a
			// thank-you popup opens the review controller when its callback fires.
			if (gflag == 2 && firstshow)
			{
				firstshow = false;
				Tools.ToEvent("OrderAddAfterPay", null);
				if (Tools.isIOS)
				{
					String mes = "Уважаемый пользователь, команда АвтоМаркет благодарит Вас за заказ. Мы рады что Вы с нами!";
					if (Tools.ToBoolean(Tools.DicValueString(gDic, "IsNewOrder")))
						mes = "Уважаемый пользователь, команда АвтоМаркет благодарит Вас за заказ. Спасибо что выбрали наш интернет-магазин!";
					Tools.PopupMessage(main, Tools.DicValueString(gDic, "OrderID"), mes,"pop_thankyou.png", delegate (String st)
					{
						DependencyService.Get<Platform>().ReviewController();
					});
				}
				if (Tools.isAndroid)
				{
					// The property key records, per app version, that the user agreed to rate; for
					// example version 2.5.1 gives "Market-2-5-1". If it exists, only the popup is
					// shown. Otherwise the alert asks for a rating. Declining stores nothing, so
					// the question returns on the next order.
					var ver = PlatformApp.GetVersion().Replace('.', '-');
					if (Application.Current.Properties.ContainsKey("Market-" + ver))
					{
						String mes = "Уважаемый пользователь, команда АвтоМаркет благодарит Вас за заказ. Мы рады что Вы с нами!";
						if (Tools.ToBoolean(Tools.DicValueString(gDic, "IsNewOrder")))
							mes = "Уважаемый пользователь, команда АвтоМаркет благодарит Вас за заказ. Спасибо что выбрали наш интернет-магазин!";
						Tools.PopupMessage(main, Tools.DicValueString(gDic, "OrderID"), mes, "pop_thankyou.png", delegate (String st)
						{
						});
					}
					else
					{
						String mes = "Уважаемый пользователь, команда АвтоМаркет благодарит Вас за заказ. Мы рады что Вы с нами! Мы будем очень признательны, если Вы поставите нашему приложению хорошую оценку.";
						if (Tools.ToBoolean(Tools.DicValueString(gDic, "IsNewOrder")))
							mes = "Уважаемый пользователь, команда АвтоМаркет благодарит Вас за заказ. Мы будем очень признательны, если Вы поставите нашему приложению хорошую оценку.";
						if (await this.DisplayAlert(Tools.DicValueString(gDic, "OrderID"), mes, "Поставить оценку", "Не сейчас"))
						{
							Application.Current.Properties["Market-" + ver] = "YES";
							await Application.Current.SavePropertiesAsync();
							DependencyService.Get<Platform>().ReviewController();
						}
					}
				}
			}
		}
		/// <summary>
		/// Pushes a fresh Balance in mode 3 with the tapped refund option's JSON. Back then pops it
		/// and returns here.
		/// </summary>
		void OnRefundDo(object sender, EventArgs e)
		{
			var x = new Balance();
			x.Prepare(3, Tools.CellKey(sender), PlatformApp.ScreenShot());
			Navigation.PushAsync(x);
		}
		protected override void OnAppearing()
		{
			// Restores input that OnMenuClick disabled before navigating away.
			IsEnabled = true;
			Tools.ToLogString("BalanceAppear", false);
			App.TopMenuInit(main, this, caption, true);
			PlatformApp.StatusBarStyle(App.ColorStatusBar);
			// This runs on every appearance, so returning from a pushed payment or refund page
			// reloads the balance in modes 1 and 2. Mode 3 never loads from the server.
			if (gflag == 1 || gflag == 2)
			{
				Tools.Waiting(this, true);
				Utils.GetUrlContent(Tools.urlroot2 + "Balance", OnBalanceOk, Error, App.Maintoken);
			}
		}
		/// <summary>
		/// flag 1 takes a camera photo and flag 2 picks from the album. Any other flag, or a
		/// cancelled pick, leaves file null and returns. The image bytes are posted as FileBytes
		/// together with ContractId. Exceptions from the media calls are shown through Error.
		/// </summary>
		async void BalancePhoto(int flag)
		{
			try
			{
				Plugin.Media.Abstractions.MediaFile file = null;
				if (flag == 1) file = await Plugin.Media.CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
				{
					SaveToAlbum = false,
					RotateImage = true,
					CompressionQuality = 80
				});
				if (flag == 2) file = await Plugin.Media.CrossMedia.Current.PickPhotoAsync(new Plugin.Media.Abstractions.PickMediaOptions
				{
					RotateImage = true,
					CompressionQuality = 80
				}); ;
				if (file == null)
					return;
				{
					byte[] myfarr = null;
					using (var stream = new System.IO.MemoryStream())
					{
						file.GetStream().CopyTo(stream);
						myfarr = stream.ToArray();
						String data = Utils.JsonFromObject(new Dictionary<string, object>{
									{ "ContractId", Tools.DicValueString(gDic, "ContractId") },
									{ "FileBytes", myfarr }
								});
						String url = Tools.urlroot2 + "Balance/Refund/Claim";
						Tools.Waiting(this, true);
						Utils.PostUrlContent(url,
						delegate (String st)
						{
							Tools.Waiting(this, false);
							Dictionary<string, Object> result = Utils.DictFromString(st);
							String msg = Tools.DicValueString(result, "Message");
							// A non-empty Message means the server rejected the claim. Otherwise a
							// success dialog is shown.
							if (msg != "")
							{
								Error(msg);
								return;
							}
							App.MessageDialog(this, "Отправка анкеты", "Анкета успешно отправлена.");

						}, Error, data, App.Maintoken);
					}
				}

			}
			catch (Exception e)
			{
				Error(e.Message);
			}
		}
		/// <summary>
		/// "anketa" opens DocumentUrl outside the app. "sendanketa" first asks for camera
		/// permission.
		/// </summary>
		async void OnRefundAnketa(object sender, EventArgs e)
		{
			String key = Tools.CellKey(sender);
			if (key == "anketa") PlatformApp.OpenUrl(Tools.CorrectUrl(Tools.DicValueString(gDic, "DocumentUrl"), false));
			if (key == "sendanketa")
			{
				PlatformApp.CamPermission(async delegate (bool result)
				{
					if (result)
					{
						await Plugin.Media.CrossMedia.Current.Initialize();
						var menu = new List<Dictionary<String, Object>>();
						// The menu lists only the photo sources the device supports. With none the
						// user is told so. With exactly one, that source runs directly without a
						// menu, and with both a popup menu picks one.
						if (Plugin.Media.CrossMedia.Current.IsCameraAvailable && Plugin.Media.CrossMedia.Current.IsTakePhotoSupported)
						{
							menu.Add(new Dictionary<String, Object>
							{
								{ "caption", "Новая фотография" },
								{ "image", "pop_photo.png" },
							});
						}
						if (Plugin.Media.CrossMedia.Current.IsPickPhotoSupported)
						{
							menu.Add(new Dictionary<String, Object>
							{
								{ "caption", "Из альбома" },
								{ "image", "pop_image.png" },
							});
						}
						if (menu.Count == 0)
						{
							await this.DisplayAlert("Фотография", "Ваше устройство не умеет работать с фотографиями", "OK");
							return;
						}
						if (menu.Count == 1 && Tools.DicValueString(menu[0], "caption") == "Новая фотография")
						{
							BalancePhoto(1);
							return;

						}
						if (menu.Count == 1 && Tools.DicValueString(menu[0], "caption") == "Из альбома")
						{
							BalancePhoto(2);
							return;
						}
						Tools.PopupMenu(main, menu, delegate (String st)
						{
							if (st == "Новая фотография") BalancePhoto(1);
							if (st == "Из альбома") BalancePhoto(2);
						});
					}
					else await	Tools.CurrentPage().DisplayAlert("Камера", "Не удалось получить разрешение на работу с камерой. Проверьте разрешения в программе Настройка!", "OK");
				});
			}

		}
		/// <summary>
		/// Posts ContractId and the sum from gDic converted to a number; for example a sum of
		/// "1500" is sent as RefundSumm 1500. On success any App.Message text is shown first, then
		/// the window closes.
		/// </summary>
		void OnRefundFinish(object sender, EventArgs e)
		{
			String url = Tools.urlroot2 + "Balance/Refund/Auto";
			String data = Utils.JsonFromObject(new Dictionary<string, object>{
								{ "ContractId", Tools.DicValueString(gDic, "ContractId") },
								{ "RefundSumm", Tools.ToDouble(Tools.DicValueString(gDic, "sum")) }
							});
			Utils.PostUrlContent(url,
			async delegate (String st)
			{
				String msg = App.Message(st);
				if (msg != "") await this.DisplayAlert("Возврат средств", msg, "OK");
				App.CloseWindow(this, "", true);
			}, Error, data, App.Maintoken);
		}
		/// <summary>
		/// Stores the entry's text in gDic under the cell's key. In this page that is only the
		/// refund "sum" cell.
		/// </summary>
		void OnChange(object sender, EventArgs e)
		{
			String key = Tools.CellKey(sender);
			gDic[key] = ((REntry)sender).Text;
		}
		public void OnMenuClick(object sender, EventArgs e)
		{
			// Input is disabled at once so repeated taps don't navigate twice. Mode 2 returns to
			// the root page, while modes 1 and 3 pop one page.
			if (sender == back)
			{
				IsEnabled = false;
				if (gflag == 1 || gflag == 3) Navigation.PopAsync();
				if (gflag == 2) Navigation.PopToRootAsync();
			}
		}
		/// <summary>
		/// Fetches AuthKey for the contract and payment, then starts the platform payment sheet
		/// with the stored Sum and CompanyName as label. An empty result counts as success and
		/// reloads the balance through OnAppearing. Any other result is shown as an error.
		/// </summary>
		public void OnPayService(object sender, EventArgs e)
		{
			var dic = Utils.DictFromString(Tools.CellKey(sender));
			Utils.GetUrlContent($"{Tools.urlroot2}Balance/Payment/App/{Tools.DicValueString(dic, "ContractId")}/{Tools.DicValueString(dic, "PaymentId")}", delegate (String st)
			{
				Dictionary<string, Object> ret = Utils.DictFromString(st);
				PlatformApp.PayServiceRequest(new Dictionary<string, object>
					{
						{ "applepaymerchantid", Tools.DicValueString(ret, "AuthKey") },
						{ "scheme", Tools.ColorPayScheme },
						{ "paylabel", Tools.DicValueString(dic, "CompanyName") },
						{ "payamount", Tools.DicValueString(dic, "Sum") },
						{ "ContractId", Tools.DicValueString(dic, "ContractId") },
						{ "PaymentId", Tools.DicValueString(dic, "PaymentId") }
					}, delegate (String res)
					{
						if (res == "") this.OnAppearing();
						else Error(res);
					});
			}, delegate(String st)
			{
				Error(st);
			}, App.Maintoken);
		}
		public void OnPay(object sender, EventArgs e)
		{
			String key = Tools.CellKey(sender);
			Dictionary<string, Object> dic = Utils.DictFromString(key);
			Utils.GetUrlContent($"{Tools.urlroot2}Balance/Payment/Url/{Tools.DicValueString(dic, "ContractId")}/{Tools.DicValueString(dic, "PaymentId")}", delegate (String st)
			{
				Dictionary<string, Object> ret = Utils.DictFromString(st);
				if (Tools.DicValueString(ret, "Message") != "")
				{
					Error(Tools.DicValueString(ret, "Message"));
					return;
				}
				String RedirectUrl = Tools.DicValueString(ret, "RedirectUrl");
					int PaymentType = Tools.DicValueInt(dic, "PaymentType");
					if (PaymentType == 2 || PaymentType == 3 )
					{
						var gbanks = new Web();
						gbanks.Prepare(1, "Пополнение счета", RedirectUrl, null, PlatformApp.ScreenShot());
						Navigation.PushAsync(gbanks);
					}
					else
					{
					RedirectUrl = RedirectUrl.Replace("intent://", "https://");
					PlatformApp.OpenUrl(RedirectUrl);
				}
			}, delegate(String st)
			{
				Error(st);
			}, App.Maintoken);

		}
	}
}
