/*
 * Shows the shopping basket, grouped by the office that processes each order, and lets the user
 * tick items, change quantities, delete items, refresh stale prices and start an order. Every
 * server call (restore, count, update, delete) puts its reply in App.BasketDic and then calls
 * UpdateBasket, which clears the scroll area and rebuilds all of it. Tick state lives only in gDic
 * under "ItemCheck" plus BasketId. A missing key means ticked and a stored false means unticked,
 * so a rebuild keeps the user's choices. Server errors go through Error, which first gives
 * App.CheckAuthorize a chance to handle them.
 */
using System;
using System.Collections.Generic;
using Common;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;

namespace Brinovo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TornevioBasket : ContentPage
	{
		int gflag;
		/// <summary>
		/// Private copy of the caller's dictionary. It also holds the per-item tick flags and the
		/// "DiscountId" taken from the last rebuild.
		/// </summary>
		Dictionary<string, object> gDic;
		bool gStarting;

		/// <summary>
		/// The incoming dictionary is copied so that tick flags written later never change the
		/// caller's instance; null gives an empty one. A SizeChanged handler keeps scrlG below
		/// Tools.TopGrid and sizes its height to the page minus the top grid, App.BottomTabBar and
		/// Tools.BottomWindow.
		/// </summary>
		public TornevioBasket(int flag, Dictionary<string, object> dic)
		{
			gStarting = true;
			InitializeComponent();

			//ВХОДЯЩАЯ ИНФОРМАЦИЯ И ЕЕ ОБРАБОТКА
			gflag = flag;
			if (dic != null) gDic = new Dictionary<string, object>(dic);
			else gDic = new Dictionary<string, object>();

			//ВИД ПО УМОЛЧАНИЮ
			NavigationPage.SetHasNavigationBar(this, false);
			Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(this.On<iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);
			scrlG.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
			BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
			TornevioTools.BottomMenu(main, "basket");
			TornevioTools.TornevioCaption(main, "КОРЗИНА");

			//ОБРАБОТКА ИЗМЕНЕНИЙ
			SizeChanged += (sender, e) =>
				AbsoluteLayout.SetLayoutBounds(scrlG, new Rectangle(
					0, Tools.TopGrid, Width, Height - App.BottomTabBar - Tools.TopGrid - Tools.BottomWindow));
		}

		#region *** ПРОЦЕСС ***
		/// <summary>
		/// Reloads the basket from the server each time the page appears, so changes made on other
		/// pages show up.
		/// </summary>
		protected override void OnAppearing()
		{
			PlatformApp.StatusBarStyle(Tools.ColorThemeDark);

			gStarting = false;

			//КОРЗИНА
			Utils.PostUrlContent(Tools.urlroot2 + "Basket/Restore", (st2) =>
			{
				Tools.Waiting(this, false);
				App.BasketDic = Utils.DictFromString(st2, "");
				UpdateBasket();
				TornevioTools.BottomMenu(main, "basket");

				// The swipe hint is shown only the first time; saving the "SWIPEHELP" flag before
				// showing it stops later visits from repeating it.
				if (!Tools.HelpCheck("SWIPEHELP"))
				{
					Tools.HelpCheckSave("SWIPEHELP");
					App.HelpSwipe(this);
				}

			}, Error, "", App.Maintoken);
		}

		/// <summary>
		/// Same restore call as OnAppearing but without the swipe hint; product popups and cards
		/// call it after they close.
		/// </summary>
		void ReloadBasket()
		{
			Utils.PostUrlContent(Tools.urlroot2 + "Basket/Restore", (st2) =>
			{
				Tools.Waiting(this, false);
				App.BasketDic = Utils.DictFromString(st2, "");
				UpdateBasket();
				TornevioTools.BottomMenu(main, "basket");

			}, Error, "", App.Maintoken);
		}

		/// <summary>
		/// Rebuilds the whole view from App.BasketDic and gDic. Each tap handler it attaches
		/// changes gDic or the server basket and then calls this method again, so the drawn state
		/// always comes from those two sources.
		/// </summary>
		void UpdateBasket()
		{
			//ОБРАБОТКА ОШИБОК
			if (Tools.DicValueString(App.BasketDic, "Message") != "")
				if (!Tools.DicValueString(App.BasketDic, "Message").ToLower().Contains("корзина пуста"))
					Error(Tools.DicValueString(App.BasketDic, "Message"));

			// BasketIds of unticked or invalid items. It is filled across all office groups before
			// any button can be tapped, so each group's order button sends the full list.
			List<string> hideList = new List<string>();
			// Turns false as soon as any office group has a non-empty item list; the empty-basket
			// label appears only if it stays true.
			bool empty = true;
			scrlG.ChildClear();

			// Reset on every rebuild; the item loop later overwrites it with the DiscountId of the
			// last item that has one.
			gDic["DiscountId"] = "";

			if (Tools.DicValueString(App.BasketDic, "Items") != "")
			{
				foreach (Dictionary<string, object> d1 in Utils.DatasetFromString(Tools.DicValueString(App.BasketDic, "Items"), ""))
				{
					//ВНУТРЕННИЕ ПЕРЕМЕННЫЕ
					double total = 0;
					string currency = "";

					//КАРТА ОФИСА
					Dictionary<string, object> d2 = Utils.DictFromString(Tools.DicValueString(d1, "Office"), "");
					// Heading button for the office group; tapping it opens that office's card.
					scrlG.ChildAdd(new TornevioButton(TornevioButtonType.MenuActive, "Заказ обрабатывает " +
						Tools.DicValueString(d2, "OfficeName"), Tools.Width - 20, (oo, ee) => TornevioTools.OfficeCard(this, d2, null, true, "Сделать офис основным"),
						Tools.ColorRenlevexScheme + "renlevex_mappoint.png", null), 10);

					//СТРОКИ КОРЗИНЫ
					if (Tools.DicValueString(d1, "Items") != "")
					{
						List<Dictionary<string, object>> d3items = Utils.DatasetFromString(Tools.DicValueString(d1, "Items"), "");

						//ЗАГОЛОВОК КОРЗИНЫ + CHECKED
						bool CheckedAll = true;
						// The group checkbox shows ticked only when no item in the group has a
						// stored flag, meaning every item is ticked.
						foreach (Dictionary<string, object> d3 in d3items)
							if (Tools.DicValueString(gDic, "ItemCheck" + Tools.DicValueString(d3, "BasketId")) != "")
							{
								CheckedAll = false;
								break;
							}

						empty = false;
						scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d2), new Dictionary<string, object>
						{
							{ "checked", CheckedAll },
							{ "rightbutton", Tools.ColorRenlevexScheme + "renlevex_delete.png" },
							{ "rightmargin", 20 },
							{ "leftmargin", 20 }
						}, false, async (s1, o, s2) =>
						{
							// Group tick toggle. It starts from true and sets false if any item
							// has a flag, then inverts. Example: with three items and one
							// unticked, check ends true and all flags are removed, so all are
							// ticked. With all ticked, check ends false and every item gets false.
							if (s1 == "CHECK")
							{
								bool check = true;
								foreach (Dictionary<string, object> d3 in d3items)
									if (Tools.DicValueString(gDic, "ItemCheck" + Tools.DicValueString(d3, "BasketId")) != "")
									{
										check = false;
										break;
									}
								check = !check; //ОБРАТНО

								foreach (Dictionary<string, object> d3 in d3items)
								{
									if (check && Tools.DicValueString(gDic, "ItemCheck" + Tools.DicValueString(d3, "BasketId")) != "")
										gDic.Remove("ItemCheck" + Tools.DicValueString(d3, "BasketId"));
									if (!check)
										gDic["ItemCheck" + Tools.DicValueString(d3, "BasketId")] = false;
								}

								UpdateBasket(); TornevioTools.BottomMenu(main, "basket");
							}

							// The group delete button removes only the ticked items, those with no
							// flag. One item is deleted at once, several need a confirmation, and
							// none does nothing.
							if (s1 == "RIGHTBUTTON")
							{
								List<string> li = new List<string>();
								foreach (Dictionary<string, object> d3 in d3items)
									if (Tools.DicValueString(gDic, "ItemCheck" + Tools.DicValueString(d3, "BasketId")) == "")
										li.Add(Tools.DicValueString(d3, "BasketId"));

								//УДАЛЕНИЕ ИЗ КОРЗИНЫ
								Action Remove = () =>
								{
									string json = Utils.JsonFromObject(new Dictionary<string, object> { { "BasketIDs", li } });
									Tools.ToLogString("BasketRemove", false);
									Tools.Waiting(this);
									Utils.DeleteUrlContent(Tools.urlroot2 + "Basket", (st2) =>
									{
										Tools.Waiting(this, false);
										App.BasketDic = Utils.DictFromString(st2, "");
										UpdateBasket();
										TornevioTools.BottomMenu(main, "basket");
										
									}, Error, json, App.Maintoken);
								};

								if (li.Count == 1) Remove();
								if (li.Count > 1) Tools.MessageDialog(MessageDialogType.Question, "Удаление из корзины", "Вы действительно хотите удалить выделенные позиции?", "Нет", "Да",
									(b) => { if (b) Remove(); });
							}
						}), 0);

						//СТРОКИ КОРЗИНЫ
						foreach (Dictionary<string, object> d3 in d3items)
						{
							//КОРЗИНА + CHECKED
							Action OnCheck = () =>
							{
								// An item counts as ticked unless its stored flag parses as false.
								// Toggling to ticked removes the key, and toggling to unticked
								// stores false, so the dictionary never keeps a true flag.
								bool check = true;
								if (Tools.DicValueString(gDic, "ItemCheck" + Tools.DicValueString(d3, "BasketId")) != "")
									check = Tools.ToBoolean(Tools.DicValueString(gDic, "ItemCheck" + Tools.DicValueString(d3, "BasketId")));
								check = !check; //ОБРАТНО

								if (check && Tools.DicValueString(gDic, "ItemCheck" + Tools.DicValueString(d3, "BasketId")) != "")
									gDic.Remove("ItemCheck" + Tools.DicValueString(d3, "BasketId"));
								if (!check)
									gDic["ItemCheck" + Tools.DicValueString(d3, "BasketId")] = false;

								UpdateBasket(); TornevioTools.BottomMenu(main, "basket");
							};

							// The cells of each basket line are added between FrameStart and
							// FrameEnd.
							scrlG.FrameStart();

							bool c1 = true;
							if (Tools.DicValueString(gDic, "ItemCheck" + Tools.DicValueString(d3, "BasketId")) != "")
								c1 = Tools.ToBoolean(Tools.DicValueString(gDic, "ItemCheck" + Tools.DicValueString(d3, "BasketId")));
							// Unticked lines and lines the server marks invalid are both hidden on
							// the server before an order starts.
							if (c1 == false || Tools.DicValueBoolean(d3, "IsValid") == false) hideList.Add(Tools.DicValueString(d3, "BasketId"));

							//СВЕТЛО ЕСЛИ ВЫКЛЮЧЕНО + СВОЕ СООБЩЕНИЕ О НЕВОЗМОЖНОСТИ ЗАКАЗА
							if (Tools.DicValueBoolean(d3, "IsValid"))
							{

								scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d2),
								new Dictionary<string, object>
								{
									{ "caption", Tools.DicValueString(d3, "CatalogName") + " " + Tools.DicValueString(d3, "PartNumber") },
									{ "captionstyle", "Bold" },
									{ "captioncolor", Tools.ColorRenlevexText },
									{ "detail", Tools.DicValueString(d3, "Description") },
									{ "detailcolor", Tools.ColorRenlevexGrayText },
									{ "checked", c1 },
									{ "imagevalign", "start" },
									{ "rightmargin", 40 },
									{ "backgroundcolor", Tools.ColorRenlevexFrame }
								}, false, (s1, o, s2) =>
								{
									if (s1 == "CLICK") TornevioTools.ProductPopup(this, d3, true, false, true, (s) => ReloadBasket());
									if (s1 == "CHECK") OnCheck();
								}), 0);

								//СУММА СТРОКИ
								string value = Tools.DicValueString(d3, "Total");
								// BaseTotal replaces Total only when, after Utils.JustSignes, it
								// parses to a positive number. Only ticked valid lines add to the
								// group total.
								if (Tools.DicValueString(d3, "BaseTotal") != "")
									if (Tools.ToDouble(Utils.JustSignes(Tools.DicValueString(d3, "BaseTotal"))) > 0) value = Tools.DicValueString(d3, "BaseTotal");
								if (c1) total += Tools.ToDouble(Utils.JustSignes(value));
								// The currency is the last space-separated word of the first valid
								// line's Total, so "1250 RUB" gives "RUB".
								if (currency == "")
								{
									string[] v = Tools.DicValueString(d3, "Total").Split(' ');
									if (v.Length > 0) currency = v[v.Length - 1];
								}

								scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d2),
								new Dictionary<string, object>
								{
									{ "caption", value },
									{ "captionstyle", "BigBold" },
									{ "rightcounter", Tools.DicValueString(d3, "Count") },
									{ "rightcountermin", 1 },
									{ "rightcounterstep", Tools.DicValueString(d3, "Pack") },
									{ "leftmargin", 30 },
									{ "rightmargin", 40 },
									{ "height", 40 },
									{ "backgroundcolor", Tools.ColorRenlevexFrame }
								}, false, (s1, o, s2) =>
								{
									// The counter starts at the line's Count, cannot go below 1
									// and steps by the line's Pack. Each change posts the new
									// count and rebuilds from the reply, with no waiting
									// indicator.
									if (s1 == "RIGHTCOUNTER")
									{
										string url = Tools.urlroot2 + "Basket/Count";
										string json = Utils.JsonFromObject(new Dictionary<string, object> {
											["ItemId"] = Tools.DicValueString(d3, "BasketId"),
											["Count"] = s2
										});
										Utils.PostUrlContent(url, (st2) =>
										{
											App.BasketDic = Utils.DictFromString(st2, "");
											UpdateBasket();
											TornevioTools.BottomMenu(main, "basket");

										}, Error, json, App.Maintoken);
									}
								}), 0);

							}
							else
							{

								//СВОЕ СООБЩЕНИЕ О НЕВОЗМОЖНОСТИ ЗАКАЗА
								scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d2),
								new Dictionary<string, object>
								{
									{ "caption", Tools.DicValueString(d3, "CatalogName") + " " + Tools.DicValueString(d3, "PartNumber") },
									{ "captionstyle", "Bold" },
									{ "captioncolor", Tools.ColorRenlevexGrayText },
									{ "detail", Tools.DicValueString(d3, "Description") },
									{ "detailcolor", Tools.ColorRenlevexGrayText },
									{ "checked", c1 },
									{ "imagevalign", "start" },
									{ "rightmargin", 40 },
									{ "rightbuttonbig", "Обновить цену" },
									{ "rightbuttonbigstyle", "BlueSmall" },
									{ "rightvalign", "Start" },
									{ "backgroundcolor", Tools.ColorRenlevexFrame }
								}, false, (s1, o, s2) =>
								{
									if (s1 == "CLICK") TornevioTools.ProductCard(this, d3, true, () => ReloadBasket());
									if (s1 == "CHECK") OnCheck();

									// An invalid line offers a price refresh. Basket/Update gets
									// the BasketId, and the reply becomes the new basket.
									if(s1 == "RIGHTBUTTON")
									{
										//ОБНОВИТЬ ЦЕНУ
										string url = Tools.urlroot2 + "Basket/Update";
										string json = Utils.JsonFromObject(new Dictionary<string, object> {
											["BasketId"] = Tools.DicValueString(d3, "BasketId")
										});
										Utils.PostUrlContent(url, (st2) =>
										{
											App.BasketDic = Utils.DictFromString(st2, "");
											UpdateBasket();
											TornevioTools.BottomMenu(main, "basket");

										}, Error, json, App.Maintoken);
									}
								}), 0);

								// The line's Total, greyed out, with a red note that the price has
								// changed; invalid lines never add to the group total.
								scrlG.ChildAdd(new TornevioCell(Utils.JsonFromObject(d2),
								new Dictionary<string, object>
								{
									{ "caption", Tools.DicValueString(d3, "Total") },
									{ "captionstyle", "BigBold" },
									{ "captioncolor", Tools.ColorRenlevexGrayText },
									{ "detail", "Цена на товар изменилась. Обновите цену чтобы добавить товар к заказу." },
									{ "detailcolor", "FF0000" },
									{ "leftmargin", 30 },
									{ "rightmargin", 80 },
									{ "height", 40 },
									{ "backgroundcolor", Tools.ColorRenlevexFrame }
								}), 0);

							}

							//ДЛЯ СТАТУСА СКИДКИ
							if (Tools.DicValueString(d3, "DiscountId") != "") gDic["DiscountId"] = Tools.DicValueString(d3, "DiscountId");
							
							scrlG.FrameEnd();
						}
					}

					//ИТОГИ СУММЫ ЗАКАЗА (уже не ИТОГИ, а просто строка)
					scrlG.ChildAdd(new TornevioCell("total", new Dictionary<string, object>
					{
						{ "caption", "Сумма заказа" },
						{ "captionstyle", "Bold" },
						{ "right", total.ToString("# ##0") + " " + currency },
						{ "rightstyle", "BigBold" },
						{ "rightcolor", Tools.ColorRenlevexBlue },
						{ "leftmargin", 10 },
						{ "rightmargin", 10 }
					}));

					//НАЧАЛО ЗАКАЗА
					scrlG.ChildAddSpace(10);
					// The order button is active only when the group total is positive, so at
					// least one ticked valid line must have an amount.
					if (total > 0)
						scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "К заказу", Tools.Width - 40, (s1, e1) =>
						{
							//Вытаскиваем в массив строки которые надо скрыть из корзины
							if (hideList.Count > 0)
							{
								// The collected BasketIds are hidden on the server first, and the
								// order page for this office opens only when that call succeeds.
								string json = Utils.JsonFromObject(new Dictionary<string, object> { { "BasketIDs", hideList } });
								Tools.Waiting(this);
								Utils.PostUrlContent(Tools.urlroot2 + "Basket/Hide", (st) => 
								{
									Tools.Waiting(this, false);
									Navigation.PushAsync(new TornevioNewOrder(d2));
								}, Error, json, App.Maintoken);
							}
							else
							{ 
								Navigation.PushAsync(new TornevioNewOrder(d2));
							}
						}), 20);
					else
						scrlG.ChildAdd(new TornevioButton(TornevioButtonType.Disabled, "К заказу", Tools.Width - 40), 20);
					scrlG.ChildAddSpace(20);
				}
			}

			//текст для пустой корзины
			if (empty)
				scrlG.ChildAddLabel("Ваша корзина пуста. Для добавления товара в корзину откройте карточку нужного товара и нажмите на иконку корзины рядом с ценой.", "", Tools.ColorRenlevexGrayText, TextAlignment.Center);

		}

		/// <summary>
		/// Shared failure handler for every request on this page; it first clears any waiting
		/// indicator.
		/// </summary>
		async void Error(string message)
		{
			Tools.Waiting(this, false);
			// If App.CheckAuthorize reports it dealt with the failure, no error dialog is shown.
			if (await App.CheckAuthorize(main, this)) return;
			Tools.MessageDialog(MessageDialogType.Error, "Ошибка", App.Message(message), "OK", "");
		}
		#endregion
	}
}
