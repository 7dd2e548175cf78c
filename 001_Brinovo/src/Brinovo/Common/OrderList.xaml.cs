/*
 * Shows the signed-in user's orders as a paged list and offers a per-product popup menu (price,
 * basket, order, office map, pickup-point map) that other pages can reuse through the static
 * MenuForProduct. DownLoad records the requested page and mode in gDic, removes the trailing "load
 * more" cell and starts a GET. OnGetOrders then appends a section of rows grouped under order
 * header cells and adds a new "load more" cell whose key carries the next page and mode back to
 * OnLoadNext. Mode 1 requests current orders and mode 2 requests history, 20 rows per request.
 * Prepare must run before the page is shown, because it creates gDic and sets starting, which
 * makes the first OnAppearing trigger the initial load.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace Brinovo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class OrderList : ContentPage
	{
		int gflag;
		/// <summary>
		/// Rows of the most recently received page; Prepare resets it to null and each non-null
		/// response replaces it.
		/// </summary>
		List<Dictionary<string, object>> listData;
		/// <summary>
		/// True from Prepare until the first OnAppearing, so the initial download and the swipe
		/// hint run once per Prepare rather than on every reappearance.
		/// </summary>
		bool starting;
		/// <summary>
		/// Paging state: "curpage" and "curregim" are ints written by DownLoad before each request,
		/// and "rowcount" is the server's total, read only from page-1 responses.
		/// </summary>
		Dictionary<string, object> gDic;

		public OrderList()
		{
			InitializeComponent();

			NavigationPage.SetHasNavigationBar(this, false);
			this.On<iOS>().SetModalPresentationStyle(UIModalPresentationStyle.FullScreen);

			orderG.RowDeviderHide = true;
			orderG.HeaderHide = true;
			orderG.FooterHide = true;

			// Layout depends on the page's Width and Height, so it is recomputed on every size
			// change.
			SizeChanged += (sender, e) => {
				Resize();
			};

			caption.Text = "Мои заказы";
		}

		void Resize()
		{
			App.SwipeResize(this);

			App.AlignCaption(back, caption, null);

			// The grid fills everything below the top bar, whose height is Common.Tools.TopGrid.
			AbsoluteLayout.SetLayoutBounds(orderG, new Rectangle(0, Common.Tools.TopGrid, Width, Height - Common.Tools.TopGrid));
			App.TopMenuInit(main, this, caption, false);
			App.UpdateColor(main, "cap_back.png", null);
			App.PrepareTab(this, main, "order", back, orderG);
		}

		public void Prepare(int flag, byte[] pshot)
		{
			ClassId = "sect7";

			gflag = flag;

			orderG.RowDeviderHide = true;
			orderG.HeaderHide = true;
			orderG.FooterHide = true;

			// Under menu scheme 2 the screenshot is discarded, so the swipe-back background gets
			// null.
			if (App.gMenuScheme == 2)
				pshot = null;

			App.SwipePrepare(swipeback, pshot);
			listData = null;
			// Re-arms OnAppearing so the next appearance performs the first download.
			starting = true;

			gDic = new Dictionary<string, object>();
		}

		void OnSwipe(System.Object sender, PanUpdatedEventArgs e)
		{
			// The callback runs once the swipe gesture completes, and it closes this page.
			App.OnSwipe(this, sender, e, (object sender2, EventArgs e2) => {
				App.CloseWindow(this, "", false);
			});
		}

		public void AppearAfterSpeep(bool resume)
		{
			// Drops every loaded section and starts over from page 1 of current orders.
			orderG.Root.Clear();
			DownLoad(1, 1);
		}

		async void Error(string message)
		{
			Common.Tools.Waiting(this, false);
			// When CheckAuthorize returns true the failure is treated as handled there, so no
			// error dialog is shown.
			if (await App.CheckAuthorize(this.main, this, null, false))
				return;
			App.MessageDialog(this, "Ошибка", App.Message(message));
		}

		void OnGetOrders(string st)
		{
			Common.Tools.Waiting(this, false);
			TableSection sect;
			string orderid;

			// A null response skips parsing and re-renders the rows already held in listData.
			if (st != null)
			{
				Dictionary<string, object> dic = Common.Utils.DictFromString(st, "OrderDate");
				if (Common.Tools.DicValueString(dic, "message") != "")
				{
					Error(Common.Tools.DicValueString(dic, "message"));
					return;
				}
				listData = Common.Utils.DatasetFromString(Common.Tools.DicValueString(dic, "Items"));
				// An empty first page of current orders switches straight to page 1 of history,
				// without rendering anything for mode 1.
				if (listData.Count == 0 && Common.Tools.DicValueString(gDic, "curpage") == "1" && Common.Tools.DicValueString(gDic, "curregim") == "1")
				{
					DownLoad(2, 1);
					return;
				}
				// The total row count only comes with page 1; later pages reuse the stored value.
				if (Common.Tools.ToInt(Common.Tools.DicValueString(gDic, "curpage")) == 1)
					gDic["rowcount"] = Common.Tools.ToInt(Common.Tools.DicValueString(dic, "RowsCount"));
			}

			// Each response gets its own section, appended after the sections of earlier pages.
			sect = new TableSection();
			orderG.Root.Add(sect);
			orderid = "";
			// d is 1-based, so listData[d - 1] is the current row and listData[d] is the next one.
			for (int d = 1; d <= listData.Count; d++)
			{
				Dictionary<string, object> oneData = listData[d - 1];

				// Headers are emitted whenever OrderId differs from the previous row, so rows must
				// arrive grouped by order. For ids A, A, B this gives header A, row, row, header
				// B, row; non-adjacent rows of one order would get a second header.
				if (orderid != Common.Tools.DicValueString(oneData, "OrderId"))
				{
					string cap = "Заказ";
					if (Common.Tools.DicValueString(oneData, "OrderDate") != "")
						cap = "Заказ от " + ((DateTime)Common.Tools.DicValue(oneData, "OrderDate")).ToString("dd.MM.yyyy");
					sect.Add(App.NewCell(1, Common.Utils.JsonFromObject(oneData, false), new Dictionary<string, object> { { "caption", cap },
						{ "captionstyle", "BigBold" }, { "detail", Common.Tools.DicValueString(oneData, "OrderId") }, { "detailcolor", Common.Tools.ColorRight },
						{ "topmargin", 15 } }, false, true, null, null, null, null));
					orderid = Common.Tools.DicValueString(oneData, "OrderId");
				}

				List<Dictionary<string, object>> subrows = new List<Dictionary<string, object>>();
				subrows.Add(new Dictionary<string, object> { { "key", "Комментарий" }, { "value", Common.Tools.DicValueString(oneData, "ActionComments") } });
				subrows.Add(new Dictionary<string, object> { { "key", "Дата доставки" }, { "value", Common.Tools.DicValueString(oneData, "ExpectedDelivery") } });
				subrows.Add(new Dictionary<string, object> { { "key", "Способ доставки" }, { "value", Common.Tools.DicValueString(oneData, "DeliveryType") } });

				EventHandler cmd = null;
				Action<object, string> cmd2 = null;
				string othercaption = "";

				// OrderFlags bit 1 attaches the cancel action, and bit 2 attaches the confirm
				// action together with its button caption.
				int flags = Common.Tools.ToInt(Common.Tools.DicValueString(oneData, "OrderFlags"));
				if ((flags & 1) != 0)
					cmd = OnCancelClick;
				if ((flags & 2) != 0)
				{
					cmd2 = OnDelayClick;
					othercaption = "Подтвердить";
				}

				// "long" closes an order group: it is used on the page's last row or when the next
				// row has a different OrderId. For ids A, A, B the splitters are short, long,
				// long.
				string splitter = "short";
				if (d == listData.Count || (d < listData.Count && orderid != Common.Tools.DicValueString(listData[d], "OrderId")))
					splitter = "long";

				sect.Add(App.NewCell(1, Common.Utils.JsonFromObject(oneData, false), new Dictionary<string, object> { { "caption", Common.Tools.DicValueString(oneData, "CatalogName") + " " + Common.Tools.DicValueString(oneData, "PartNumber") },
					{ "detail", Common.Tools.DicValueString(oneData, "Description") }, {"right", Common.Tools.DicValueString(oneData, "Price") }, {"rightdetail", Common.Tools.DicValueString(oneData, "Count")
						+ " шт."}, { "subdetails", subrows }, { "status", Common.Tools.DicValueString(oneData, "Action") }, { "statusbackground", Common.Tools.DicValueString(oneData, "Color") },
					{ "statuscolor", Common.Tools.DicValueString(oneData, "000000") }, { "rightstyle", "Bold" },  { "clipboard", Common.Tools.DicValueString(oneData, "PartNumber") },
					{ "splitter", splitter }, { "nextimage", "next3.png" }, { "othercaption", othercaption }}, true, true, OnRowClick, cmd, null, cmd2));
			}
			// More rows remain when the total exceeds the pages loaded so far. With rowcount 45,
			// page 2 gives 45 > 40 and adds a cell for page 3, while page 3 gives 45 > 60, which
			// is false. In mode 1 that else branch instead adds a cell that starts history at page
			// 1.
			if (Common.Tools.ToInt(Common.Tools.DicValueString(gDic, "rowcount")) > (int)gDic["curpage"] * 20)
			{
				// A cell of type 9 whose key is the JSON that OnLoadNext parses back into
				// DownLoad's arguments.
				sect.Add(App.NewCell(9, Common.Utils.JsonFromObject(new Dictionary<string, object> { { "page", (int)gDic["curpage"] + 1 }, { "regim", (int)gDic["curregim"] } }, false),
					new Dictionary<string, object> { }, false, false, OnLoadNext, null, null, null));
			}
			else if ((int)gDic["curregim"] == 1)
			{
				sect.Add(App.NewCell(9, Common.Utils.JsonFromObject(new Dictionary<string, object> { { "page", 1 }, { "regim", 2 } }, false),
					new Dictionary<string, object> { }, false, false, OnLoadNext, null, null, null));
			}


			if (orderG.Root.Count == 0)
			{
				sect = new TableSection();
				if (Common.Tools.isAndroid)
					sect.Add(Common.Tools.EmptyCell(1));
				sect.Add(App.NewCell(1, "empty", new Dictionary<string, object> { { "detail", "Список выших заказов пуст. Вы не оформили еще ни один заказ." } }, false, true, null, null, null, null));
				orderG.Root.Add(sect);
			}
		}

		void DownLoad(int regim, int page)
		{
			// Removes the last cell of the last section, expected to be the "load more" cell that
			// led here. Callers that keep rows must therefore ensure that cell is last; after
			// Root.Clear nothing is removed.
			if (orderG.Root.Count > 0)
			{
				orderG.Root[orderG.Root.Count - 1].Remove(orderG.Root[orderG.Root.Count - 1][orderG.Root[orderG.Root.Count - 1].Count - 1]);
			}

			// The page size of 20 in the URL must match the "* 20" used in OnGetOrders to decide
			// whether more pages exist.
			string url2 = Common.Tools.urlroot2 + "Order/" + page.ToString() + "/20";
			if (regim == 2)
				url2 = Common.Tools.urlroot2 + "Order/History/" + page.ToString() + "/20";

			// Stored before the request is sent, so that OnGetOrders interprets the response
			// against this page and mode.
			gDic["curpage"] = page;
			gDic["curregim"] = regim;

			Common.Tools.Waiting(this, true);
			Common.Utils.GetUrlContent(url2, OnGetOrders, Error, App.Maintoken);
		}


		void OnLoadNext(object sender, EventArgs e)
		{
			// The cell key is the JSON built in OnGetOrders, holding "page" and "regim".
			Dictionary<string, object> dic = Common.Utils.DictFromString(Common.Tools.CellKey(sender), "");

			DownLoad(Common.Tools.ToInt(Common.Tools.DicValueString(dic, "regim")), Common.Tools.ToInt(Common.Tools.DicValueString(dic, "page")));
		}

		/// <summary>
		/// Shared success handler for cancel and confirm. The response text is ignored; after three
		/// seconds under the spinner the list is cleared and reloaded from page 1 of current
		/// orders. Returning false makes the timer fire only once.
		/// </summary>
		void OnCancelRowOk(string st)
		{
			Common.Tools.Waiting(this, true);
			Device.StartTimer(TimeSpan.FromSeconds(3), () => {
				Common.Tools.Waiting(this, false);
				orderG.Root.Clear();
				DownLoad(1, 1);
				return false;
			});
		}

		void OnDelayClick(object o, string s)
		{
			Dictionary<string, object> dic = Common.Utils.DictFromString(App.MenuCellKey(o, true), "");
			// The request body differs from OnCancelClick only in the DelayOrderConfirm flag; both
			// send the row's RowID as ItemId to the same Order endpoint with PUT.
			string json3 = Common.Utils.JsonFromObject(new Dictionary<string, object> { { "ItemId", Common.Tools.DicValueString(dic, "RowID") }, { "DelayOrderConfirm", true } }, false);
			string url2 = Common.Tools.urlroot2 + "Order";
			Common.Tools.Waiting(this, true);
			Common.Utils.PutUrlContent(url2, OnCancelRowOk, Error, json3, App.Maintoken);
		}

		void OnCancelClick(object sender, EventArgs e)
		{
			Dictionary<string, object> dic = Common.Utils.DictFromString(App.MenuCellKey(sender, true), "");
			string json3 = Common.Utils.JsonFromObject(new Dictionary<string, object> { { "ItemId", Common.Tools.DicValueString(dic, "RowID") }, { "Cancel", true } }, false);
			string url2 = Common.Tools.urlroot2 + "Order";
			Common.Tools.Waiting(this, true);
			Common.Utils.PutUrlContent(url2, OnCancelRowOk, Error, json3, App.Maintoken);
		}

		/// <summary>
		/// Posts the first entry of atb, removes it when the response arrives, and recurses until
		/// the list is empty, so the entries are sent one at a time and the list is consumed.
		/// OnFinish(true) fires after the last response; a Message in a response is passed to Error
		/// while the remaining entries still follow.
		/// </summary>
		static void AddToBasket2(ContentPage pg, List<Dictionary<string, object>> atb, Action<bool> OnFinish, Action<string> Error)
		{
			string json = Common.Utils.JsonFromObject(new Dictionary<string, object> { { "BasketProductId", Common.Tools.DicValueString(atb[0], "basketproductid") }, { "Count", Common.Tools.DicValueString(atb[0], "qty") } }, false);
			Common.Utils.PostUrlContent(Common.Tools.urlroot2 + "Basket/AddPrice", (string st) => {
				Dictionary<string, object> dic2 = Common.Utils.DictFromString(st, "");
				string id = Common.Tools.DicValueString(dic2, "BasketItemId");
				if (Common.Tools.DicValueString(dic2, "Message") != "")
				{
					Error.Invoke(Common.Tools.DicValueString(dic2, "Message"));
				}
				atb.RemoveAt(0);
				if (atb.Count == 0)
					OnFinish.Invoke(true);
				else
					AddToBasket2(pg, atb, OnFinish, Error);
			}, Error, json, App.Maintoken);
		}

		/// <summary>
		/// A null or empty productId is rejected through Error before any request is made.
		/// Otherwise the product's prices are posted for, stored in the shared App.PriceList, and
		/// the whole quantity is assigned to the first price entry of the matching product whose
		/// Type is not "2".
		/// </summary>
		static void AddToBasket(ContentPage pg, string productId, string qty, Action<bool> OnFinish, Action<string> Error)
		{
			if (productId == "" || productId == null)
			{
				Error.Invoke("Этот непонятный ассортимент нельзя добавить в корзину!");
				return;
			}
			Dictionary<string, object> df = new Dictionary<string, object>();
			df["ProductId"] = productId;
			string url = Common.Tools.urlroot2 + "Price";
			string json = Common.Utils.JsonFromObject(df, false);

			Common.Utils.PostUrlContent(url, async (string st) => {
				App.PriceList = Common.Utils.DatasetFromString(Common.Tools.DicValueString(Common.Utils.DictFromString(st, ""), "Parts"));
				int q = Common.Tools.ToInt(qty);
				List<Dictionary<string, object>> atb = new List<Dictionary<string, object>>();
				if (App.PriceList != null)
				{
					foreach (Dictionary<string, object> d1 in App.PriceList)
					{
						if (Common.Tools.DicValueString(d1, "ProductID") == productId)
						{
							foreach (Dictionary<string, object> d2 in Common.Utils.DatasetFromString(Common.Tools.DicValueString(d1, "Price")))
							{
								if (Common.Tools.DicValueString(d2, "Type") != "2")
								{
									atb.Add(new Dictionary<string, object> { { "basketproductid", Common.Tools.DicValueString(d2, "BasketProductID") }, { "qty", q } });
									// Zeroing q marks the requested quantity as placed; a positive
									// q after the loop means no usable price entry was found.
									q = 0;
									break;
								}
							}
							break;
						}
					}

					// With no usable price entry the user sees the dialogs and the operation ends
					// with OnFinish(false).
					if (q > 0)
					{
						bool ask = await pg.DisplayAlert("Добавление в корзину", "К сожалению в корзину не удалось положить необходимое кол-во товара. Продолжить операцию?", "Да", "Нет");
						if (Common.Tools.ToInt(qty) != q && !ask)
						{
							OnFinish.Invoke(false);
							return;
						}
						if (Common.Tools.ToInt(qty) == q)
						{
							await pg.DisplayAlert("Добавление в корзину", "К сожалению в данный момент этого товара нет в продаже. Продолжить операцию?", "OK");
							OnFinish.Invoke(false);
							return;
						}
					}
					if (atb.Count > 0)
						AddToBasket2(pg, atb, OnFinish, Error);
				}
			}, Error, json, App.Maintoken);
		}

		/// <summary>
		/// Looks the office up by id, tags every office in App.OfficeList with tp = 1, and opens a
		/// read-only Map centred on that office. The map opens only after MapPermission grants
		/// access.
		/// </summary>
		static async void ShowOffice(ContentPage pg, string officeid)
		{
			Dictionary<string, object> one = App.OfficeFromId(officeid);
			if (one == null)
			{
				await pg.DisplayAlert("Ошибка", "Офис найти не удалось", "OK");
				return;
			}

			foreach (Dictionary<string, object> d in App.OfficeList)
			{
				d["tp"] = 1;
			}

			// Tells the Map page which field names to read from Data for key, label, coordinates,
			// address and type, and which entry and coordinates to open first.
			Dictionary<string, object> mdic = new Dictionary<string, object> { { "KeyField", "Id" }, { "ListField", "OfficeName" }, { "Latitude", "Latitude" }, { "Longitude", "Longitude" }, { "Address", "Address" }, { "Type", "tp" },
						{ "OfficeIdOpen", officeid }, { "readonly", "true" }, { "LatitudeOpen", Common.Tools.DicValueString(one, "Latitude" ) }, { "LongitudeOpen", Common.Tools.DicValueString(one, "Longitude") }, { "Data", App.OfficeList } };
			if (Common.Tools.DicValueString(one, "Longitude") == "")
				one["Start"] = "Table";

			Common.PlatformApp.MapPermission((bool result)=> {
				if (result)
				{
					// The current page is disabled before the modal push; OnAppearing re-enables
					// pages when they show again.
					Common.Tools.CurrentPage().IsEnabled = false;
					Map page3 = new Map();
					page3.Prepare(2, Common.Tools.DicValueString(one, "OfficeName"), mdic, null, Common.PlatformApp.ScreenShot());
					pg.Navigation.PushModalAsync(page3);
				}
				else
				{
					Common.Tools.CurrentPage().DisplayAlert("Карта", "Не удалось получить разрешение на все права для показа карты. Проверьте разрешения в программе Настройка!", "OK");
				}
			});
		}

		/// <summary>
		/// point is a JSON string whose "Id" is matched against PointId. The loop also mutates the
		/// shared App.PointsList, setting tp and building ImageUrl by prefixing "http:" to each
		/// non-empty NetworkLogoUri. The matched point is copied into a new dictionary.
		/// </summary>
		static async void ShowPoint(ContentPage pg, string point)
		{
			string d = Common.Tools.DicValueString(Common.Utils.DictFromString(point, ""), "Id");
			Dictionary<string, object> one = null;
			foreach (Dictionary<string, object> d1 in App.PointsList)
			{
				d1["tp"] = 1;
				if (Common.Tools.DicValueString(d1, "PointId") == d)
					one = new Dictionary<string, object>(d1);
				if (Common.Tools.DicValueString(d1, "NetworkLogoUri") != "")
					d1["ImageUrl"] = "http:" + Common.Tools.DicValueString(d1, "NetworkLogoUri");
			}
			if (one == null)
			{
				await pg.DisplayAlert("Ошибка", "Не удалось найти пункт выдачи.", "OK");
				return;
			}
			Dictionary<string, object> mdic = new Dictionary<string, object> { { "KeyField", "PointId" }, { "ListField", "PointName" },  {"Latitude", "Latitude"}, {"Longitude", "Longitude"}, { "Address", "Address" },
				{ "Type", "tp" }, { "OfficeIdOpen", d }, { "readonly", "true" }, { "LatitudeOpen", Common.Tools.DicValueString(one, "Latitude" ) }, { "LongitudeOpen", Common.Tools.DicValueString(one, "Longitude") },
				{ "Data", App.PointsList } };
			if (Common.Tools.DicValueString(one, "Longitude") == "")
				one["Start"] = "Table";

			Common.PlatformApp.MapPermission((bool result) => {
				if (result)
				{
					Common.Tools.CurrentPage().IsEnabled = false;
					Map page3 = new Map();
					page3.Prepare(2, Common.Tools.DicValueString(one, "PointName"), mdic, null, Common.PlatformApp.ScreenShot());
					pg.Navigation.PushModalAsync(page3);
				}
				else
				{
					Common.Tools.CurrentPage().DisplayAlert("Карта", "Не удалось получить разрешение на все права для показа карты. Проверьте разрешения в программе Настройка!", "OK");
				}
			});
		}

		/// <summary>
		/// Builds a popup with three fixed items, plus "office" only when the id resolves to a
		/// known office and "pickup point" only when point is non-empty. The callback dispatches by
		/// comparing caption strings, so the captions in li and in the comparisons must stay
		/// identical.
		/// </summary>
		public static void MenuForProduct(ContentPage pg, AbsoluteLayout main, Dictionary<string, object> fdic, Action<string> Error)
		{
			string partno = Common.Tools.DicValueString(fdic, "PartNumber");
			string productid = Common.Tools.DicValueString(fdic, "productid");
			string catalogid = Common.Tools.DicValueString(fdic, "catalogid");
			string qty = Common.Tools.DicValueString(fdic, "count");
			string officeid = Common.Tools.DicValueString(fdic, "officeid");
			string point = Common.Tools.DicValueString(fdic, "point");

			List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
			li.Add(new Dictionary<string, object> { { "caption", "Сделать заказ" }, { "image", "pop_order.png" } });
			li.Add(new Dictionary<string, object> { { "caption", "Добавить в корзину" }, { "image", "pop_basket.png" } });
			li.Add(new Dictionary<string, object> { { "caption", "Показать цену" }, { "image", "pop_price.png" } });
			if (officeid != "" && App.OfficeFromId(officeid) != null)
				li.Add(new Dictionary<string, object> { { "caption", "Показать офис" }, { "image", "pop_office.png" } });
			if (point != "")
				li.Add(new Dictionary<string, object> { { "caption", "Показать пункт выдачи" }, { "image", "pop_point.png" } });

			Common.Tools.PopupMenu(main, li, (mu) => {
				if (mu == "Показать цену") {
					SearchResult page3 = new SearchResult();
					page3.Prepare(partno, productid, catalogid, null, null, null, Common.PlatformApp.ScreenShot());
					pg.Navigation.PushAsync(page3);
				}
				if (mu == "Добавить в корзину")
				{
					AddToBasket(pg, productid, qty, (res) => {
						if (res)
						{
							// A value of 2 in UpdateMainMenu is left untouched; any other value
							// becomes 3.
							if (App.UpdateMainMenu != 2)
								App.UpdateMainMenu = 3;
							TornevioBasket page3 = new TornevioBasket(1, null);
							pg.Navigation.PushAsync(page3);
						}
					}, Error);
				}
				if (mu == "Сделать заказ")
				{
					// Fetches the basket first. If it already holds items the user must confirm;
					// then the product is added and the Order page opens with the user's OfficeId.
					Common.Utils.GetUrlContent(Common.Tools.urlroot2 + "Basket", async (string st) => {
							App.BasketDic = Common.Utils.DictFromString(st, "");
							if (App.UpdateMainMenu != 2)
								App.UpdateMainMenu = 3;
							List<Dictionary<string, object>> atb = new List<Dictionary<string, object>>();
							if (Common.Tools.DicValueString(App.BasketDic, "Items") != "")
								atb = Common.Utils.DatasetFromString(Common.Tools.DicValueString(App.BasketDic, "Items"));
							if (atb.Count > 0)
							{
								bool ask = await pg.DisplayAlert("Новый заказа", "В Вашей корзине уже есть другой ассортимент. Хотите добавить этот ассортимент и перейти к оформлению заказа?", "Да", "Нет");
								if (!ask)
									return;
							}
							AddToBasket(pg, productid, qty, (res) => {
								if (res)
								{
									Order page3 = new Order();
									page3.Prepare(Common.Tools.DicValueString(App.UserDic, "OfficeId"), Common.PlatformApp.ScreenShot());
									pg.Navigation.PushAsync(page3);
								}
							}, Error);
					}, Error, App.Maintoken);
				}
				if (mu == "Показать офис")
				{
					ShowOffice(pg, officeid);
				}
				if (mu == "Показать пункт выдачи")
				{
					// Pickup points are fetched on first use and cached in App.PointsList for
					// later calls.
					if (App.PointsList == null)
					{
						Common.Tools.Waiting(pg, true);
						Common.Utils.GetUrlContent(Common.Tools.urlroot2 + "Delivery/Points", (string st) => {
							Common.Tools.Waiting(pg, false);
							App.PointsList = Common.Utils.DatasetFromString(st);
							ShowPoint(pg, point);
						}, Error, App.Maintoken);
					}
					else
						ShowPoint(pg, point);
				}
			});
		}

		void OnRowClick(object sender, EventArgs e)
		{
			// The keys "active", "potent" and "archive" open a new OrderList prepared with flag 1,
			// 2 or 3. Any other key is treated as row JSON and opens the product menu.
			string key = Common.Tools.CellKey(sender);

			if (key == "active") {
				OrderList page3 = new OrderList();
				page3.Prepare(1, Common.PlatformApp.ScreenShot());
				Navigation.PushAsync(page3);
				return;
			}

			if (key == "potent")
			{
				OrderList page5 = new OrderList();
				page5.Prepare(2, Common.PlatformApp.ScreenShot());
				Navigation.PushAsync(page5);
				return;
			}

			if (key == "archive")
			{
				OrderList page7 = new OrderList();
				page7.Prepare(3, Common.PlatformApp.ScreenShot());
				Navigation.PushAsync(page7);
				return;
			}


			Dictionary<string,object> dic = Common.Utils.DictFromString(key, "");
			MenuForProduct(this, main, dic, (string st)=> {
				Error(st);
			});
		}

		/// <summary>
		/// Runs on every appearance, including returns from pages pushed from here. It always
		/// re-enables the page and restores tab styling, while the loading below runs only on the
		/// first appearance after Prepare.
		/// </summary>
		protected override void OnAppearing()
		{
			IsEnabled = true;
			Common.PlatformApp.StatusBarStyle(App.ColorStatusBar);
			App.PrepareTab(this, main, "order", back, orderG);

			if (!starting)
				return;

			starting = false;

			Common.Tools.gLayout = main;
			// A one-shot timer, since it returns false, that delays the first load by 300 ms.
			Device.StartTimer(TimeSpan.FromMilliseconds(300), () => {
				Common.Tools.ToLogString("OrderListAppear", false);
				App.TopMenuInit(main, this, caption, true);
				DownLoad(1, 1);

				// The swipe hint is shown once, because its flag is saved, and only under menu
				// scheme 1.
				if (!Common.Tools.HelpCheck("SWIPEHELP") && App.gMenuScheme == 1) {
					Common.Tools.HelpCheckSave("SWIPEHELP");
					App.HelpSwipe(this);
				}

				return false;
			});
		}

		public void OnMenuClick(System.Object sender, System.EventArgs e)
		{
			if (sender == back) {
				// Disabling the page before popping keeps a second tap from issuing another pop.
				this.IsEnabled = false;
				Navigation.PopAsync();
			}
		}
	}
}
