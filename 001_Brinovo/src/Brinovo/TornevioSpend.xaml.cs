/*
 * Shows a paged expense journal for the car in App.Car and an add/edit form for its records,
 * backed by endpoints under urlroot2. The constructor runs ReloadTopMenu, ReloadData,
 * ReloadSpendType, TopMenu and UpdatePage as a chain of callbacks, so each step starts only after
 * the previous request succeeds. Scrolling to the last row loads the next page of 20, and choosing
 * a top-menu type or a car resets to the first page. The add/edit form is built by static methods
 * around the static gDic dictionary and the static lists that ReloadSpendType fills.
 * SpendCardAddEdit reads gSpendTypeList, so those lists must be loaded before it is called.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;
using Common;
using static Common.SScrollView;
using static Common.Tools;
using static Common.Utils;
using static Common.PlatformApp;

namespace Brinovo;

public partial class TornevioSpend : ContentPage
{
	/// <summary>
	/// Holds the add/edit form state under keys prefixed "spend". Every editor writes into it at
	/// once, so the form can be rebuilt without losing input. It is static and shared with the
	/// static form methods; the constructor replaces it with an empty dictionary.
	/// </summary>
	private static Dictionary<string, object> gDic = null;
	/// <summary>
	/// Car selector and add button; TopMenu removes and recreates both on each call.
	/// </summary>
	private TornevioCarMenu gTornevioCarMenu = null;
	private TornevioButton gAddBtn = null;
	/// <summary>
	/// Type filter menu; it is created once and its items are rebuilt by UpdateSpendTypeMenu.
	/// </summary>
	private TornevioMenu gTopMenu;
	/// <summary>
	/// Record types from the "Types" field of Blog/Units, each with Id, Name, ServiceTypeId and
	/// PointTypes; they drive the form's type combo and the point types for a new point.
	/// </summary>
	private static List<Dictionary<string, object>> gSpendTypeList;
	/// <summary>
	/// Types from Blog/Types/Car. The filter menu shows their Name values, and TopMenu maps a
	/// chosen caption back to its Id.
	/// </summary>
	private static List<Dictionary<string, object>> gTopMenuList;
	/// <summary>
	/// Every journal row received since the last first-page load, in arrival order; the delete
	/// action redraws the list from it.
	/// </summary>
	private static List<Dictionary<string, object>> gSpendList;
	/// <summary>
	/// Fuel types, mileage units and currencies from Blog/Units. The form uses the first entry of
	/// each as the default when nothing is chosen.
	/// </summary>
	private static List<Dictionary<string, object>> gFuelList;
	private static List<Dictionary<string, object>> gMileageList;
	private static List<Dictionary<string, object>> gCurrencyList;

	/// <summary>
	/// Zero-based page index; each request asks for 20 rows.
	/// </summary>
	private int dlPage;
	/// <summary>
	/// TotalRows reported with page 0; further pages load only while it exceeds dlCount.
	/// </summary>
	private int dlTotal;
	/// <summary>
	/// Rows received so far across pages. Example: TotalRows 45 after pages 0 and 1 gives dlCount
	/// 40, so one more page is fetched, after which dlCount is 45 and loading stops.
	/// </summary>
	private int dlCount;
	/// <summary>
	/// Time the last page request was sent; the scroll handler waits more than 3 seconds after it
	/// before asking again.
	/// </summary>
	private DateTime gLastSend;
	/// <summary>
	/// Active event type filter; 0 means all types. It is static, so it survives the page and also
	/// preselects the type of a new record.
	/// </summary>
	private static int dlFilter;

	public TornevioSpend()
	{
		InitializeComponent();

		gDic = new Dictionary<string, object>();

		// Presents the page full screen when it is shown modally on iOS.
		Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<iOS>(), UIModalPresentationStyle.FullScreen);
		NavigationPage.SetHasNavigationBar(this, false);
		scrlG.BackgroundColor = Color.FromArgb(Tools.ColorRenlevexBackground);
		BackgroundColor = Color.FromArgb(Tools.ColorRenlevexBackground);

		TornevioTools.BottomMenu(main, null, null);
		// The caption callback receives "left" for the back image, which pops this page.
		TornevioTools.TornevioCaption(main, "ЖУРНАЛ РАСХОДОВ", Tools.ColorRenlevexScheme + "renlevex_popup_back.png", null, (cap) => {
			if (cap == "left") {
				Navigation.PopAsync();
			}
		});

		dlPage = 0;
		dlCount = 0;
		dlTotal = 0;

		gSpendList = new List<Dictionary<string, object>>();

		// Each step runs inside the previous one's success callback. TopMenu needs gTopMenuList,
		// and ReloadSpendType must finish before the add button can open the form. The rows from
		// ReloadData are drawn last.
		ReloadTopMenu(() => {
			ReloadData((ls) => {
				ReloadSpendType(this, () => {
					TopMenu();
					UpdatePage(ls);
				});
			});
		});

		// Places the list below TopGrid plus 160 units of menus and button, and above the bottom
		// tab bar and bottom window inset.
		SizeChanged += (sender, e) => {
			Utils.SetLayoutBounds(scrlG, new Rect(0, Tools.TopGrid + 160, Width, Height - App.BottomTabBar - Tools.TopGrid - 160 - Tools.BottomWindow));
		};

		// Loads the next page when the last row is visible, the server reported more rows than
		// have arrived, and more than 3 seconds have passed since the last request. The delay
		// stops repeated Scrolled events from sending duplicate requests.
		scrlG.Scrolled += (o, e) => {
			if (scrlG.LastVisibleRow + 1 >= scrlG.RowCount()) {
				if (dlTotal > dlCount) {
					if ((DateTime.Now - gLastSend).TotalSeconds > 3) {
						dlPage++;
						ReloadData((ls) => {
							UpdatePage(ls);
						});
					}
				}
			}
		};
	}

	/// <summary>
	/// Requests the car's journal types for the current user. The "Types" field arrives as a JSON
	/// string and is parsed into gTopMenuList. fin runs only on success; failures go to Error.
	/// </summary>
	private void ReloadTopMenu(Action fin) {
		Utils.GetUrlContent(urlroot2 + "Blog/Types/Car/" + Utils.DicValueString(App.Car, "CarId") + "?showUserId=" + Utils.DicValueString(App.UserDic, "UserId"), (st) => {
			gTopMenuList = DatasetFromString(Utils.DicValueString(DictFromString(st), "Types"));
			fin();
		}, Error, App.Maintoken); ;
	}

	/// <summary>
	/// Fetches one page of events. Example: page 1 with filter 3 requests
	/// "Blog/Events/{CarId}/20/1?eventTypeId=3".
	/// </summary>
	private void ReloadData(Action<List<Dictionary<string, object>>> fin) {
		string url = urlroot2 + "Blog/Events/" + Utils.DicValueString(App.Car, "CarId") + "/20/" + dlPage;
		if (dlFilter > 0) url += "?eventTypeId=" + dlFilter;

		// Stamped before sending, so the scroll delay counts from the request and not from the
		// reply.
		gLastSend = DateTime.Now;
		Utils.GetUrlContent(url, (st) => {
			Dictionary<string, object> d1;
			d1 = DictFromString(st);

			// Page 0 restarts the list: it takes the new total, zeroes the count and empties
			// gSpendList. This lets a filter change or a reload replace the old rows.
			if (dlPage == 0) {
				dlTotal = Utils.DicValueInt(d1, "TotalRows");
				dlCount = 0;
				gSpendList.Clear();
			}

			List<Dictionary<string, object>> ds;
			ds = DatasetFromString(Utils.DicValueString(d1, "Events"));
			foreach (Dictionary<string, object> di in ds) gSpendList.Add(di);

			// fin receives only this page's rows. dlCount grows after fin returns, so it still
			// holds the earlier count while UpdatePage draws.
			fin(ds);
			dlCount += ds.Count;

		}
		, Error, App.Maintoken);
	}

	/// <summary>
	/// Rebuilds the filter items with an active "all" item first, then one item per type Name. The
	/// captions are all the selection handler in TopMenu gets back, so they must match gTopMenuList
	/// names.
	/// </summary>
	private void UpdateSpendTypeMenu() {
		gTopMenu.ChildClear();
		gTopMenu.ChildX = 10;

		gTopMenu.AddItem(new Dictionary<string, object> { 
			{ "type", "MenuActive" },
			{ "caption", "Все" }
		});

		foreach (Dictionary<string, object> d in gTopMenuList) {
			gTopMenu.AddItem(new Dictionary<string, object> { 
				{ "caption", Utils.DicValueString(d, "Name") }
			});
		}
	}

	private void TopMenu() {
		if (gTopMenu == null) {
			// Maps the chosen caption to a type Id. The "all" item, or any caption not found,
			// leaves the filter at 0, meaning no type filter.
			gTopMenu = new TornevioMenu(null, (d) => {
				dlFilter = 0;
				string cap = Utils.DicValueString(d, "caption");
				foreach (Dictionary<string, object> d1 in gTopMenuList) {
					if(Utils.DicValueString(d1, "Name")==cap) {
						dlFilter = Utils.DicValueInt(d1, "Id");
						break;
					}
				}
				// Resetting to page 0 makes ReloadData clear the rows and UpdatePage clear the
				// scroll view before drawing.
				dlPage = 0;
				ReloadData((ls) => {
					UpdatePage(ls);
				});
			});
			main.Children.Add(gTopMenu);
		}

		UpdateSpendTypeMenu();

		// Removes the previous car menu and button, because a car change calls TopMenu again and
		// would otherwise stack a second pair.
		if (gTornevioCarMenu != null) main.Children.Remove(gTornevioCarMenu);
		if (gAddBtn != null) main.Children.Remove(gAddBtn);
		// Choosing a car reruns the constructor's load chain from page 0, because the types, rows
		// and form lists all depend on App.Car.
		gTornevioCarMenu = new TornevioCarMenu(this, (d) => {
			dlPage = 0;
			ReloadTopMenu(() => {
				ReloadData((ls) => {
					ReloadSpendType(this, () => {
						TopMenu();
						UpdatePage(ls);
					}); 
				});
			});
		});
		main.Children.Add(gTornevioCarMenu);

		// Opens the form with null data, which means a new record; after it saves, the journal
		// reloads from the first page.
		gAddBtn = new TornevioButton(TornevioButtonType.Dot, "Добавить запись в журнал", Tools.Width - 40, (sender, e) => {
			SpendCardAddEdit(null, this, () => {
				dlPage = 0;
				ReloadData((ls) => {
					UpdatePage(ls);
				});
			});
		});
		main.Children.Add(gAddBtn);

		// Stacks the widgets from TopGrid: filter menu, car menu under it, then the add button 10
		// units lower and indented 20 on each side.
		AbsoluteLayout.SetLayoutBounds(gTopMenu, new Rect(0, Tools.TopGrid, Tools.Width, gTopMenu.HeightRequest));
		AbsoluteLayout.SetLayoutBounds(gTornevioCarMenu, new Rect(0, Tools.TopGrid + gTopMenu.HeightRequest, Tools.Width, gTornevioCarMenu.HeightRequest));
		AbsoluteLayout.SetLayoutBounds(gAddBtn, new Rect(20, Tools.TopGrid + gTornevioCarMenu.HeightRequest + gTopMenu.HeightRequest + 10, Tools.Width - 40, gAddBtn.HeightRequest));

		gTornevioCarMenu.Init();
	}

	/// <summary>
	/// Does nothing if a popup with this name is already open; otherwise it loads the point by id
	/// and shows its card, with the waiting indicator shown during the request.
	/// </summary>
	private void PopupAutoPointCard(string pointid) {
		if (TornevioPopupCheck(main, "PopupAutoPointCard")) return;

		string url = App.urlroot2 + "AutoPoint/" + pointid;

		Waiting(this, true);
		Utils.GetUrlContent(url, (st) => {
			Waiting(this, false);

			Dictionary<string, object> d1;
			d1 = DictFromString(st);

			TornevioTools.AutoPointCard(this, d1, null, true);

		}, Error, App.Maintoken);
	}

	/// <summary>
	/// Loads the parts of one event for the current car. The reply is a JSON array parsed straight
	/// into rows. It is static so SpendCardAddEdit can preload parts before editing.
	/// </summary>
	private static void ReloadDetail(string eventid, ContentPage parent, Action<List<Dictionary<string, object>>> fin) {
		string url = App.urlroot2 + "Blog/Event/Parts/" + eventid + "/" + Utils.DicValueString(App.Car, "CarId");
		Waiting(parent, true);

		Utils.GetUrlContent(url, (st) => {
			Waiting(parent, false);

			List<Dictionary<string, object>> ds;
			ds = DatasetFromString(st);

			fin(ds);
		}, Error, App.Maintoken);
	}

	/// <summary>
	/// Appends one frame per row in ls. The scroll view is cleared first for page 0, or when
	/// forceclear is set, which the delete action uses to redraw all of gSpendList.
	/// </summary>
	private void UpdatePage(List<Dictionary<string, object>> ls, bool forceclear = false) {
		if ((dlPage == 0) | forceclear) scrlG.ChildClear();

		// Tapping any cell of a row opens this detail popup. It can show a point-info button when
		// the row has a Point with an Id, and it always shows edit and delete buttons.
		Action<Dictionary<string, object>> click = (d) => {
			if (TornevioPopupCheck(main, "spendDetail")) return;

			TornevioPopup lpp = new TornevioPopup("spendDetail", main, Utils.DicValueString(d, "EventName"), Tools.ColorRenlevexFrame, true, true);

			lpp.MainScroll.ChildAddSpace(20);

			Dictionary<string, object> dp;
			dp = DictFromString(Utils.DicValueString(d, "Point"));

			if (Utils.DicValueString(dp, "Id") != "") {
				string cap = "Информация о точке";
				// Event types 3, 5 and 6 get captions naming a fuel station, service station or
				// parking; any other type keeps the generic caption.
				if (Utils.DicValueInt(d, "EventTypeId") == 3) cap = "Информация об АЗС";
				if (Utils.DicValueInt(d, "EventTypeId") == 5) cap = "Информация о СТО";
				if (Utils.DicValueInt(d, "EventTypeId") == 6) cap = "Онформация о парковке";
				lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "" + cap, Tools.Width - 40, (o, e) => {
					lpp.Close();
					PopupAutoPointCard(Utils.DicValueString(dp, "Id"));
				}), 20);
				lpp.MainScroll.ChildAddSpace(10);
			}

			lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray, "Редактировать", Tools.Width - 40, (o, e) => {
				lpp.Close();

				// Passing the row as data makes SpendCardAddEdit fill the form from it and submit
				// it as an edit.
				SpendCardAddEdit(d, this, () => {
					dlPage = 0;
					ReloadData((ls) => {
						UpdatePage(ls);
					});
				});
			}), 20);
			lpp.MainScroll.ChildAddSpace(10);

			// Sends a DELETE for the event and, on success, takes it out of gSpendList and redraws
			// the whole list.
			lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "Удалить", Tools.Width - 40, (o, e) => {
				string url = App.urlroot2 + "Blog/Event/" + Utils.DicValueString(d, "eventId") + "/" + Utils.DicValueString(App.Car, "CarId");
				Waiting(this, true);

				DeleteUrlContent(url, (st) => {
					Waiting(this, false);

					foreach (Dictionary<string, object> di in gSpendList) {
						if (Utils.DicValueString(d, "eventId") == Utils.DicValueString(di, "eventId")) {
							gSpendList.Remove(di);
							// Leaving the loop right after Remove is required, because changing a
							// List while a foreach is still walking it throws on the next step.
							break;
						}
					}

					gSpendList.Remove(d);
					UpdatePage(gSpendList, true);
					lpp.Close();
				}, Error, "", App.Maintoken);
			}), 20);
			lpp.MainScroll.ChildAddSpace(20);

			lpp.Show();
		};

		// Builds the grey detail text from the parts that are present, joined with CRLF: mileage,
		// date added, litres for type 3 and a planned-service note for type 5. Example: a type 3
		// row with mileage, date and a full tank yields three lines, the last ending in the
		// full-tank suffix.
		foreach (Dictionary<string, object> d in ls) {
			string s1 = "";

			if (Utils.DicValueString(d, "MileageString") != "") {
				s1 = "Пробег: " + Utils.DicValueString(d, "MileageString");
			}
			if (Utils.DicValueString(d, "DateAddedString") != "") {
				if (s1 != "") s1 += "\r\n";
				s1 += Utils.DicValueString(d, "DateAddedString");
			}

			string s2 = "";
			// Fuel rows (type 3) add litres, marked when IsFullTank is set, and put the price per
			// litre in s2, which is shown right of the total.
			if (Utils.DicValueInt(d, "EventTypeId") == 3) {
				string s = "";
				if (Utils.DicValueBoolean(d, "IsFullTank")) s = " (полный бак)";
				if (s1 != "") s1 += "\r\n";
				s1 += Utils.DicValueString(d, "LitresString") + s;

				s2 = Utils.DicValueString(d, "PricePerLitreString");
			}

			if ((Utils.DicValueInt(d, "EventTypeId") == 5) && (Utils.DicValueBoolean(d, "IncludePlanningTo"))) {
				if (s1 != "") s1 += "\r\n";
				s1 += "Плановое ТО";
			}

			// Each row is one frame: a header cell with the network logo, a detail cell, an
			// extra-info button for type 2 only, and a price cell. Every cell opens the same
			// detail popup.
			scrlG.FrameStart();

			string logo = "";
			Dictionary<string, object> dn;
			dn = DictFromString(Utils.DicValueString(d, "Network"));
			// The logo is set only when the Network object has a LogoUrl; otherwise the cell has
			// no image.
			if (Utils.DicValueString(dn, "LogoUrl") != "") logo = Tools.CorrectUrl(Utils.DicValueString(dn, "LogoUrl"), true);

			scrlG.ChildAdd(new TornevioCell(Utils.DicValueString(d, "EventId"), new Dictionary<string, object>() {
				{ "image", logo },
				{ "caption", Utils.DicValueString(d, "EventName") },
				{ "captionstyle", "Bold" },
				{ "rightmargin", 40 },
				{ "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" },
				{ "backgroundcolor", Tools.ColorRenlevexFrame },
				{ "height", 20 }
			}, true, (s1, o, s2) => {
				click(d);
			}));
			scrlG.ChildAdd(new TornevioCell(Utils.DicValueString(d, "EventId"), new Dictionary<string, object> { 
				{ "detail", s1 },
				{ "detailcolor", Tools.ColorRenlevexGrayText },
				{ "rightmargin", 40 }, 
				{ "backgroundcolor", Tools.ColorRenlevexFrame },
				{ "height", 20 }
			}, false, (s1, o, s2) => {
				click(d);
			}));

			// Purchase rows (type 2) get a button that loads the event's parts into a popup.
			if (Utils.DicValueInt(d, "EventTypeId") == 2) {
				scrlG.ChildAddSpace(10);

				scrlG.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "Доп. информация", Tools.Width - 40, (o, e) => {
					if (TornevioPopupCheck(main, "detail")) return;

					string eventid = Utils.DicValueString(d, "EventId");
					// Lists each part as two cells. Tapping either one copies PartName to
					// PartNumber and CatalogId to CaId before opening the product popup, which
					// reads those keys.
					ReloadDetail(eventid, this, (List<Dictionary<string, object>> ls) => {
						TornevioPopup tornevio = new TornevioPopup("detail", main, "Дополнительная информация", Tools.ColorRenlevexFrame, true, true);
						foreach (Dictionary<string, object> d2 in ls) {
							tornevio.MainScroll.FrameStart();

							tornevio.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object>() {
								{ "caption", Utils.DicValueString(d2, "CatalogName") + " " + Utils.DicValueString(d2, "PartName") },
								{ "captionstyle", "bold" },
								{ "detail", Utils.DicValueString(d2, "Description") },
								{ "backgroundcolor", Tools.ColorRenlevexFrame }, 
								{ "rightmargin", 40 }
							}, false, (s1, o1, s2) => {
								d2["PartNumber"] = Utils.DicValueString(d2, "PartName");
								d2["CaId"] = Utils.DicValueString(d2, "CatalogId");
								tornevio.Close();
								TornevioTools.ProductPopup(this, d2, false, false, false, null);
							}));

							double cost = Utils.ToDouble(Utils.DicValueString(d2, "Cost"));
							double count = Utils.ToDouble(Utils.DicValueString(d2, "Count"));
							double sum = cost * count;

							tornevio.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object> {
								{ "caption", "Количество: " + Utils.DicValueString(d2, "Count") + "\r\nЦена: " + Utils.DicValueString(d2, "Cost") + " " + App.Cash },
								{ "rightstyle", "Bigbold" },
								{ "right", sum.ToString("0") + " " + App.Cash } ,
								{ "backgroundcolor", Tools.ColorRenlevexFrame },
								{ "rightmargin", 40 },
								{ "rightcolor", Tools.ColorRenlevexText }
							}, false, (s1, o1, s2) => {
								d2["PartNumber"] = Utils.DicValueString(d2, "PartName");
								d2["CaId"] = Utils.DicValueString(d2, "CatalogId");
								tornevio.Close();
								TornevioTools.ProductPopup(this, d2, false, false, false, null);
							}));

							tornevio.MainScroll.FrameEnd();
						}
						tornevio.Show();
					});
				}), 20);

				scrlG.ChildAddSpace(10);				
			}

			scrlG.ChildAdd(new TornevioCell(Utils.DicValueString(d, "EventId"), new Dictionary<string, object> {
				{ "caption", Utils.DicValueString(d, "PriceString")},
				{ "captionstyle", "BigBold" },
				{ "right", s2 },
				{ "rightcolor", Tools.ColorRenlevexGrayText },
				{ "rightmargin", 40 },
				{ "height", 30 },
				{ "backgroundcolor", Tools.ColorRenlevexFrame }
			}, false, (s1, o, s2) => {
				click(d);
			}));

			scrlG.FrameEnd();
		}
	}

	/// <summary>
	/// Shared failure callback for most requests. It hides the waiting indicator on the current
	/// page, lets App.CheckAuthorize handle the error when it returns true, and otherwise shows
	/// App.Message(e) in an error dialog.
	/// </summary>
	private static async void Error(string e) {
		Xamarin.Forms.Page p = Tools.CurrentPage();
		Waiting((ContentPage)p, false);

		if (await App.CheckAuthorize((AbsoluteLayout)((ContentPage)p).Content, (ContentPage)p)) return;

		MessageDialog(MessageDialogType.Error, "Ошибка", App.Message(e), "OK");
	}

	/// <summary>
	/// Loads the form's lookup lists for the car. Each list is re-serialised from the parsed reply
	/// and parsed back into rows. A missing key gives an empty list, so the form's Count checks
	/// never see null after a successful load.
	/// </summary>
	private static void ReloadSpendType(ContentPage parent, Action fin) {
		string url = App.urlroot2 + "Blog/Units/" + Utils.DicValueString(App.Car, "CarId");

		Waiting(parent, true);
		Utils.GetUrlContent(url, (st) => {
			Waiting(parent, false);

			Dictionary<string, object> da;
			da = DictFromString(st);

			if(da.ContainsKey("Types")) gSpendTypeList = DatasetFromString(Utils.JsonFromObject(da["Types"], true));
			else gSpendTypeList = new List<Dictionary<string, object>>();

			if (da.ContainsKey("Mileage")) gMileageList = DatasetFromString(Utils.JsonFromObject(da["Mileage"], true));
			else gMileageList = new List<Dictionary<string, object>>();

			if (da.ContainsKey("Fuel")) gFuelList = DatasetFromString(Utils.JsonFromObject(da["Fuel"], true));
			else gFuelList = new List<Dictionary<string, object>>();

			if (da.ContainsKey("Currency")) gCurrencyList = DatasetFromString(Utils.JsonFromObject(da["Currency"], true));
			else gCurrencyList = new List<Dictionary<string, object>>();

			fin();

		}, async (e) => {
			Waiting(parent, false);

			if (await App.CheckAuthorize((AbsoluteLayout)parent.Content, parent)) return;

			Tools.MessageDialog(Common.MessageDialogType.Error, "Ошибка", App.Message(e), "OK");

		}, App.Maintoken);
	}

	/// <summary>
	/// Offers the point types of the type selected in gDic. If there are none, it warns and returns
	/// without calling fin. Otherwise the first point type is the default, and the popup asks for
	/// the type and a name, shows the address and posts a new point.
	/// </summary>
	private static void NewAutoPoint(string cap, string adrs, string lat, string lon, ContentPage parent, Action<Dictionary<string, object>> fin) {
		string nm = "";
		List<Dictionary<string, object>> pds = new List<Dictionary<string, object>>();
		foreach (Dictionary<string, object> d in gSpendTypeList) {
			if (Utils.DicValueString(d, "Id") == Utils.DicValueString(gDic, "spendtypeid")) {
				pds = DatasetFromString(Utils.DicValueString(d, "PointTypes"));
				break;
			}
		}

		if (pds.Count == 0) {
			Tools.MessageDialog(Common.MessageDialogType.Warning, "Новая точка", "Не удалось загрузить типы точек", "OK");
			return;
		}

		string spendpointtypeid = Utils.DicValueString(pds[0], "PointTypeId");
		string spendpointtypename = Utils.DicValueString(pds[0], "PointTypeName");

		TornevioPopup lpp = new TornevioPopup("newAutoPoint", (AbsoluteLayout)parent.Content, cap, Tools.ColorRenlevexFrame, true, true);
		lpp.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Combo, "тип", spendpointtypename, Tools.Width - 40, (i, a, e) => {
			if (a == "Focused") {
				lpp.DropListShow(e, pds, "PointTypeId", "PointTypeName", spendpointtypeid, (v) => {
					spendpointtypeid = Utils.DicValueString(v, "PointTypeId");
					spendpointtypename = Utils.DicValueString(v, "PointTypeName");
					e.SetValue(1, spendpointtypename);
				});
			} else {
				e.SetValue(1, Utils.DicValueString(gDic, "spendtypename"));
			}
		}), 20);
		lpp.MainScroll.ChildAddSpace(10);

		// nm is captured by the Add handler and updated on every edit event, so Add posts the
		// latest text.
		lpp.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Edit, "название", "", Tools.Width - 40, (i, a, e) => {
			nm = e.Edit1.Text;
		}), 20);
		lpp.MainScroll.ChildAddSpace(10);

		lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object> {
			{ "caption", adrs },
			{ "backgroundcolor", Tools.ColorRenlevexFrame },
			{ "rightmargin", 40 }
		}), 20);
		lpp.MainScroll.ChildAddSpace(20);

		lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Добавить", Tools.Width - 40, (o, e) => {
			string url = App.urlroot2 + "AutoPoint";
			// District and city are sent empty, with only the full address, and the new point is
			// marked to be added to favourites.
			string data = JsonFromObject(new Dictionary<string, object>() {
				["ServiceTypeId"] = Utils.DicValueString(gDic, "spendservicetypeid"),
				["PointTypeId"] = spendpointtypeid,	
				["PointName"] = nm,
				["DistrictName"] = "",
				["CityAddress"] = "",
				["FullAddress"] = adrs,
				["Latitude"] = lat,
				["Longitude"] = lon,
				["IsAddToFavourites"] = true
			});
		
			Utils.PostUrlContent(url, (st) => {
				Dictionary<string, object> d = DictFromString(st);

				lpp.Close();
				// Puts the entered name into PointName and copies Id into PointId, because callers
				// read PointName, PointId and ExternalPointId from the result.
				d["PointName"] = nm;
				d["PointId"] = Utils.DicValueString(d, "Id");
				fin(d);
			}, Error, data, App.Maintoken);			

		}), 20);
		lpp.MainScroll.ChildAddSpace(Tools.Height / 2);
		lpp.Show();
	}

	/// <summary>
	/// Reverse-geocodes the coordinates through App.MapAddress, which takes longitude before
	/// latitude. It uses the first non-empty "adrs" value, or an empty address if there is none,
	/// and then opens NewAutoPoint.
	/// </summary>
	private static void TryAddNewPoint(string cap, string lat, string lon, ContentPage parent, Action<Dictionary<string, object>> fin) {
		Waiting(parent, true);

		App.MapAddress(parent, lon, lat, (st) => {
			Waiting(parent, false);

			List<Dictionary<string, object>> adrs;
			adrs = DatasetFromString(st);

			string adr = "";
			foreach (Dictionary<string, object> d in adrs) {
				if (Utils.DicValueString(d, "adrs") != "") {
					adr = Utils.DicValueString(d, "adrs");
					break;
				}
			}

			NewAutoPoint(cap, adr, lat, lon, parent, (d) => {
				fin(d);
			});
		}, Error);
	}

	/// <summary>
	/// Redraws the whole purchase popup from ds. Flag 1 adds items from orders, flag 2 adds manual
	/// purchases and flag 3 is the order picker. Any other flag draws only the save button. Every
	/// change redraws by calling this method again with the same list.
	/// </summary>
	private static void UpdatePopupBuy(int flag, ContentPage parent, TornevioPopup tornevio, List<Dictionary<string, object>> ds, Action<List<Dictionary<string, object>>> fin) {
		tornevio.MainScroll.ChildClear();

		if ((flag == 1) | (flag == 2) | (flag == 3)) {
			string image = "";
			if ((flag == 1) | (flag == 2)) image = Tools.ColorRenlevexScheme + "renlevex_delete.png";

			// Header cell: its check toggles every item, and its right button, shown for flags 1
			// and 2, deletes the checked items.
			tornevio.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object> {
				{ "checked", Utils.DicValueBoolean(gDic, "buychecked") },
				{ "caption", " " } ,
				{ "backgroundcolor", Tools.ColorRenlevexFrame },
				{ "rightmargin", 20 } ,
				{ "rightbutton", image }
			}, false, (s1, o, s2) => {
				if(s1== "CHECK") {
					gDic["buychecked"] = !Utils.DicValueBoolean(gDic, "buychecked");
					foreach (Dictionary<string, object> d3 in ds) d3["checked"] = Utils.DicValueBoolean(gDic, "buychecked");
					UpdatePopupBuy(flag, parent, tornevio, ds, fin);
				}
				if(s1== "RIGHTBUTTON") {
					// Walks backwards so RemoveAt does not shift items not yet visited. Example: 3
					// items with the first and third checked: i=3 removes index 2, i=2 keeps index
					// 1, i=1 removes index 0, leaving one item.
					for (int i = ds.Count; i >= 1; i--) {
						if (Utils.DicValueBoolean(ds[i - 1], "checked")) {
							ds.RemoveAt(i - 1);
						}
					}
					UpdatePopupBuy(flag, parent, tornevio, ds, fin);
				}
			}), 20);

			if((flag==1) | (flag==2)) {
				string cap = "Добавить из заказов";
				if (flag == 2) cap = "Добавить покупку";

				tornevio.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, cap, Tools.Width - 40, (o, e) => {
					if (flag == 1) {
						// Flag 1 loads the orders for the chosen office, prepares them as order
						// items and opens a nested picker with flag 3. On Add, only the checked
						// items are appended to ds and the outer popup is redrawn.
						ReloadBuyData(3, parent, Utils.DicValueString(gDic, "spendofficeId"), (st) => {
							string st1;
							st1 = Utils.DicValueString(Utils.DictFromString(st), "Items");

							List<Dictionary<string, object>> ds2;
							ds2 = DatasetFromString(st1);
							PrepareDetail(2, ds2);

							TornevioPopup lpp = new TornevioPopup("buyPopupDetail", (AbsoluteLayout)parent.Content, "Покупки", Tools.ColorRenlevexFrame, true, true);
							UpdatePopupBuy(3, parent, lpp, ds2, (ds3) => {
								for (int i = ds3.Count; i >= 1; i--) {
									if (!Utils.DicValueBoolean(ds3[i - 1], "checked")) {
										ds3.RemoveAt(i - 1);
									}
								}
								ds.AddRange(ds3);
								UpdatePopupBuy(flag, parent, tornevio, ds, fin);
								// Re-lays out the outer popup after its content is rebuilt.
								tornevio.Realigh();
							});
							lpp.Show();
						});
					}

					if (flag == 2) {
						// Flag 2 builds a manual item: caption from catalog and part number,
						// detail from description, comments, count and price, and Cost taken from
						// Price for the sum.
						TornevioTools.NewPartnoCard(parent, (d) => {
							string descr = Utils.DicValueString(d, "Description");
							if (Utils.DicValueString(d, "Comments") != "") {
								if (descr != "") descr += "\r\n";
								descr += Utils.DicValueString(d, "Comments");
							}
							if (descr != "") descr += "\r\n";
							descr += "Количество: " + Utils.DicValueString(d, "Count") + "\r\nЦена: " + Utils.DicValueString(d, "Price");

							d["caption"] = Utils.DicValueString(d, "CatalogName") + " " + Utils.DicValueString(d, "PartNumber");
							d["detail"] = descr;
							d["Cost"] = Utils.ToDouble(Utils.DicValueString(d, "Price"));
							ds.Add(d);
							UpdatePopupBuy(flag, parent, tornevio, ds, fin);
							tornevio.Realigh();
						});
					}
				}), 20);
				tornevio.MainScroll.ChildAddSpace(20);
			}

			// One frame per item: a checkable caption cell, a detail cell and the stored Sum.
			foreach (Dictionary<string, object> d2 in ds) {
				tornevio.MainScroll.FrameStart();

				TornevioCell cw = null;
				cw = new TornevioCell("", new Dictionary<string, object> {
					{ "checked", Utils.DicValueBoolean(d2, "checked") },
					{ "caption", Utils.DicValueString(d2, "caption") } ,
					{ "captionstyle", "bold" } ,
					{ "backgroundcolor", Tools.ColorRenlevexFrame },
					{ "rightmargin", 40 } ,
					{ "height", 30 }
				}, false, (s1, o, s2) => {
					// Toggles only this item and updates its own cell through cw instead of
					// redrawing. cw is assigned before the cell is shown, so it is set when a tap
					// arrives.
					if (s1 == "CHECK") {
						d2["checked"] = !Utils.DicValueBoolean(d2, "checked");
						cw.Check(Utils.DicValueBoolean(d2, "checked"));
					}
				});
				tornevio.MainScroll.ChildAdd(cw);

				tornevio.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object> { 
					{ "detail", Utils.DicValueString(d2, "detail") },
					{ "backgroundcolor", Tools.ColorRenlevexFrame },
					{ "height", 30 }
				}), 35);

				tornevio.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object> { 
					{ "caption", Utils.DicValueString(d2, "Sum") + " " + App.Cash },
					{ "backgroundcolor", Tools.ColorRenlevexFrame },
					{ "captionstyle", "bigbold" }
				}), 35);
				
				tornevio.MainScroll.FrameEnd();
			}
		}

		tornevio.MainScroll.ChildAddSpace(20);

		string cap2 = "Сохранить";
		if (flag == 3) cap2 = "Добавить";
		// Caption is "add" for the picker (flag 3) and "save" otherwise. It closes the popup and
		// passes fin the same list object, changed in place.
		tornevio.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, cap2, Tools.Width - 40, (o, e) => {
			tornevio.Close();
			fin(ds);
		}), 20);
		tornevio.MainScroll.ChildAddSpace(20);
	}

	/// <summary>
	/// Sets caption, detail and Sum so parts can be shown in UpdatePopupBuy. Flag 1 is parts of a
	/// saved event, where Sum is Count times Cost rounded to a whole number. Flag 2 is order items,
	/// where Cost is derived from the order total.
	/// </summary>
	private static void PrepareDetail(int flag, List<Dictionary<string, object>> ds2) {
		foreach (Dictionary<string, object> d3 in ds2) {
			string descr = Utils.DicValueString(d3, "Description");
			if (Utils.DicValueString(d3, "Comments") != "") {
				if (descr != "") descr += "\r\n";
				descr += Utils.DicValueString(d3, "Comments");
			}
			if (descr != "") descr += "\r\n";
			descr += "Количество: " + Utils.DicValueString(d3, "Count") + "\r\n";
			if(flag==1) descr += "Цена: " + Utils.DicValueString(d3, "Cost") + " " + App.Cash;
			if (flag == 2) {
				// For order items the unit price is PriceValue divided by Count. Example:
				// PriceValue 1500 and Count 3 give Cost 500 and Sum "1500". A Count of 0 gives an
				// infinite double rather than an exception.
				descr += "Цена: " + (Utils.DicValueDouble(d3, "PriceValue") / Utils.DicValueInt(d3, "Count")).ToString("# ##0") + " " + App.Cash;
				descr += "\r\nДата покупки: " + Utils.DicValueDate(d3, "OrderDate").ToString("dd.MM.yyyy HH:mm");

				d3["Sum"] = Utils.DicValueString(d3, "PriceValue");
				d3["Cost"] = Utils.DicValueDouble(d3, "PriceValue") / Utils.DicValueInt(d3, "Count");
			}
			d3["detail"] = descr;
			d3["caption"] = Utils.DicValueString(d3, "CatalogName") + " " + Utils.DicValueString(d3, "PartName"); ;


			if (flag == 1) {
				d3["Sum"] = (Utils.ToInt(Utils.DicValueString(d3, "Count")) * Utils.ToDouble(Utils.DicValueString(d3, "Cost"))).ToString("0");
			}
		}
	}

	/// <summary>
	/// For flag 3, posts an order search for this car and office and returns the raw reply, page 1
	/// with 50 rows. Any other flag calls fin at once with an empty string and sends nothing.
	/// </summary>
	private static void ReloadBuyData(int flag, ContentPage parent, string officeid, Action<string> fin) {
		if (flag == 3) {
			Dictionary<string, object> d2 = new Dictionary<string, object>();
			d2["Filters"] = new Dictionary<string, object>() {
				{ "OrderId", "" }, 
				{ "CarId", Utils.DicValueString(App.Car, "CarId") }, 
				{ "Description", "" }, 
				{ "ActionStartDate", null }, 
				{ "ActionEndDate", null }, 
				{ "ActionIDs", null }, 
				{ "OfficeId", officeid }, 
				{ "OrderStartDate", null }, 
				{ "OrderEndDate", null }
			};

			string url = App.urlroot2 + "Order/1/50";

			Waiting(parent, true);
			Utils.PostUrlContent(url, (st) => {
				Waiting(parent, false);
				fin(st);
			}, Error, Utils.JsonFromObject(d2), App.Maintoken);
		} else {
			string st = "";
			fin(st);
		}
	}

	/// <summary>
	/// Loads favourite points of the given type and sets caption, detail and image on each, so the
	/// office picker can list them.
	/// </summary>
	private static void ReloadFavorites(int type, ContentPage parent, Action<List<Dictionary<string, object>>> fin) {
		string url = App.urlroot2 + "Blog/Favorite/" + type;

		Waiting(parent, true);
		Utils.GetUrlContent(url, (st) => {
			Waiting(parent, false);

			List<Dictionary<string, object>> l2;

			string st1;
			st1 = Utils.DicValueString(Utils.DictFromString(st), "Items");

			l2 = DatasetFromString(st1);
			foreach (Dictionary<string, object> d3 in l2) {
				d3["caption"] = Utils.DicValueString(d3, "Name");
				d3["detail"] = Utils.DicValueString(d3, "Address");

				Dictionary<string, object> d4 = DictFromString(Utils.DicValueString(d3, "Network"));
				d3["image"] = Tools.CorrectUrl(Utils.DicValueString(d4, "LogoUrl"), true);
			}

			fin(l2);
		}, Error, App.Maintoken);
	}

	/// <summary>
	/// Rebuilds the form from gDic, so it is called again whenever the type changes and decides
	/// which fields appear: 2 adds purchases and rating, 3 fuel, 5 planned service. Flag 1 labels
	/// the submit button "add" and flag 2 "save".
	/// </summary>
	private static void SpendCardAddEditUpdate(int flag, TornevioPopup lpp, ContentPage parent, Action fin) {
		lpp.MainScroll.ChildClear();
		lpp.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Combo, "тип записи", Utils.DicValueString(gDic, "spendtypename"), Tools.Width - 40, (i, a, e) => {
			if (a == "Focused") {
				// Choosing a type stores its id, name and service type and then rebuilds the form,
				// because the fields depend on the type.
				lpp.DropListShow(e, gSpendTypeList, "Id", "Name", Utils.DicValueString(gDic, "spendtypeid"), (v) => {
					gDic["spendtypeid"] = Utils.DicValueString(v, "Id");
					gDic["spendtypename"] = Utils.DicValueString(v, "Name");
					gDic["spendservicetypeid"] = Utils.DicValueString(v, "ServiceTypeId");

					SpendCardAddEditUpdate(flag, lpp, parent, fin);
					lpp.Realigh();
				});
			} else {
				e.SetValue(1, Utils.DicValueString(gDic, "spendtypename"));
			}
		}), 20);
		lpp.MainScroll.ChildAddSpace(10);

		TornevioEdit ldt = new TornevioEdit(TornevioEditType.Edit, "дата", Utils.DicValueString(gDic, "spenddate"), Tools.Width - 40, (i, a, e) => {
			gDic["spenddate"] = e.GetValue(1);
		});
		ldt.SetEditMask(TornevioEditMask.Date);
		ldt.ParentTornevioPopup = lpp;
		lpp.MainScroll.ChildAdd(ldt, 20);
		lpp.MainScroll.ChildAddSpace(10);

		// The point field's caption follows the type: fuel station for 3, service station for 5,
		// parking for 6, address otherwise.
		string cap = "адрес";
		if (Utils.DicValueInt(gDic, "spendtypeid") == 3) cap = "АЗС";
		if (Utils.DicValueInt(gDic, "spendtypeid") == 5) cap = "СТО";
		if (Utils.DicValueInt(gDic, "spendtypeid") == 6) cap = "парковка";


		// Declared early because the purchase popup's save callback writes the new total into it.
		// It is assigned further down, before the form is shown.
		TornevioEdit lsum = null;

		lpp.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Combo, cap, Utils.DicValueString(gDic, "spendpointname"), Tools.Width - 40, (i, s, e) => {
			if (s == "Focused") {
				StartTimer(TimeSpan.FromMilliseconds(500), () => {
					HideKeyboard();
					MapPermission((result => {
						if(result) {
							// Types with a service type show favourites in the office picker. A
							// pick with an empty Id is a map location, which becomes a new point
							// through TryAddNewPoint. Types without a service type open a map to
							// place a new point. Every path stores the point's name, id and office
							// id in gDic.
							if (Utils.DicValueInt(gDic, "spendservicetypeid") > 0) {
								ReloadFavorites(Utils.DicValueInt(gDic, "spendtypeid"), parent, (ds2) => {
									TornevioTools.ChangeOfficeCard(4, parent, null, (d) => {
										if (Utils.DicValueString(d, "Id") == "") {
											TryAddNewPoint(cap, Utils.DicValueString(d, "latitude"), Utils.DicValueString(d, "longitude"), parent, (d3) => {
												gDic["spendpointname"] = Utils.DicValueString(d3, "PointName");
												gDic["spendpointid"] = Utils.DicValueString(d3, "PointId");
												gDic["spendofficeid"] = Utils.DicValueString(d3, "ExternalPointId");

												e.SetValue(1, Utils.DicValueString(d3, "PointName"));
											});
										} else {
											gDic["spendpointname"] = Utils.DicValueString(d, "Caption");
											gDic["spendpointid"] = Utils.DicValueString(d, "Id");
											gDic["spendofficeid"] = Utils.DicValueString(d, "ExternalPointId");

											e.SetValue(1, Utils.DicValueString(d, "Caption"));
										}
									}, new Dictionary<string, object> { { "caption", cap }, { "ServiceType", Utils.DicValueInt(gDic, "spendservicetypeid") }, { "Points", ds2 } });
								});
							} else {
								if (TornevioPopupCheck((AbsoluteLayout)parent.Content, "mapCard")) return;

								TornevioTools.MapCard(2, parent, "Новая точка", 0, 0, (d1, d2, s1) => {
									// The first two map values are passed as latitude and
									// longitude.
									TryAddNewPoint(cap, d1.ToString(), d2.ToString(), parent, (d3) => {
										gDic["spendpointname"] = Utils.DicValueString(d3, "PointName");
										gDic["spendpointid"] = Utils.DicValueString(d3, "PointId");
										gDic["spendofficeid"] = Utils.DicValueString(d3, "ExternalPointId");

										e.SetValue(1, Utils.DicValueString(d3, "PointName"));
									});
								}, null);
							}
						} else {
							Tools.MessageDialog(Common.MessageDialogType.Warning, "Карта", "Не удалось получить разрешение на все права для показа карты. Проверьте разрешения в программе Настройка!", "OK");
						}
					}));
					
					return false;
				});
			}
		}), 20);
		lpp.MainScroll.ChildAddSpace(10);

		// Purchase records need a chosen point. The list opens with flag 1 when the point has an
		// office id, so items can come from orders, and with flag 2 otherwise for manual entry.
		if (Utils.DicValueInt(gDic, "spendtypeid") == 2) {
			lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "Список покупок", Tools.Width - 40, (o, e) => {
				if (TornevioPopupCheck((AbsoluteLayout)parent.Content, "buyPopup")) return;

				if (Utils.DicValueString(gDic, "spendpointid") == "") {
					Tools.MessageDialog(Common.MessageDialogType.Warning, "Список покупок", "Сначала нужно выбрать магазин", "OK");
					return;
				}

				int a = 1;
				if (Utils.DicValueString(gDic, "spendofficeid") == "") a = 2;

				List<Dictionary<string, object>> ds2 = new List<Dictionary<string, object>>();
				// Reuses the stored parts list, so the popup edits it in place and earlier entries
				// stay.
				if (Utils.DicValue(gDic, "spendparts") != null) ds2 = (List<Dictionary<string, object>>)Utils.DicValue(gDic, "spendparts");

				TornevioPopup lpp = new TornevioPopup("buyPopup", (AbsoluteLayout)parent.Content, "Покупки", Tools.ColorRenlevexFrame, true, true);
				UpdatePopupBuy(a, parent, lpp, ds2, (ds2) => {
					gDic["spendparts"] = ds2;

					// The total is the sum of Count times Cost, rounded to a whole number and
					// written into both gDic and the sum field. Example: 2 times 250 plus 1 times
					// 99.6 gives "600".
					double s = 0;
					foreach (Dictionary<string, object> d3 in ds2) {
						s += Utils.DicValueDouble(d3, "Count") * Utils.DicValueDouble(d3, "Cost");
					}
					gDic["spendsum"] = s.ToString("0");
					lsum.SetValue(1, s.ToString("0"));
				});

				lpp.Show();
			}), 20);
			lpp.MainScroll.ChildAddSpace(10);

			TornevioStars ls = new TornevioStars("оценка точки", Utils.DicValueInt(gDic, "spendrating"), Tools.Width - 40, (v) => {
				gDic["spendrating"] = v;
			});
			lpp.MainScroll.ChildAdd(ls, 20);
			lpp.MainScroll.ChildAddSpace(10);
		}

		if (Utils.DicValueInt(gDic, "spendtypeid") == 3) {
			// Fuel records default to the first fuel type when none is set. The litres field's
			// button picks another type and shows it as the button caption.
			if (Utils.DicValueString(gDic, "spendfueltype") == "") {
				if (gFuelList.Count > 0) {
					gDic["spendfueltypeid"] = Utils.DicValueString(gFuelList[0], "Id");
					gDic["spendfueltype"] = Utils.DicValueString(gFuelList[0], "Name");
				}
			}

			TornevioEdit le = new TornevioEdit(TornevioEditType.Edit, "литры", Utils.DicValueString(gDic, "spendfuel"), Tools.Width - 40, (i, a, e) => {
				if (a == "TextChanged") {
					gDic["spendfuel"] = e.GetValue(1);
				}
				if (a == "Button") {
					lpp.DropListShow(e, gFuelList, "Id", "Name", Utils.DicValueString(gDic, "spendfueltypeid"), (v) => {
						gDic["spendfueltypeid"] = Utils.DicValueString(v, "Id");
						gDic["spendfueltype"] = Utils.DicValueString(v, "Name");

						e.SetButtonName(Utils.DicValueString(v, "Name"));
					});
				}
			}, true, Utils.DicValueString(gDic, "spendfueltype"));
			lpp.MainScroll.ChildAdd(le, 20);
			lpp.MainScroll.ChildAddSpace(10);

			// The full-tank switch stores its reported value under spendfulltank, which is
			// submitted as FillFullTank.
			lpp.MainScroll.ChildAdd(new TornevioCell("other", new Dictionary<string, object> { 
				{ "caption", "Полный бак" }, 
				{ "switch", Utils.DicValueBoolean(gDic, "spendfulltank") }, 
				{ "rightmargin", 40 },
				{ "backgroundcolor", Tools.ColorRenlevexFrame }
			}, false, (s1, o, s2) => {
				if(s1== "SWITCH") {
					gDic["spendfulltank"] = s2;
				}
			}), 20);
			lpp.MainScroll.ChildAddSpace(10);
		}

		if (Utils.DicValueInt(gDic, "spendtypeid") == 5) {
			lpp.MainScroll.ChildAdd(new TornevioCell("other", new Dictionary<string, object> { { "caption", "Плановое ТО" }, { "switch", Utils.DicValueBoolean(gDic, "spendplanto") }, { "rightmargin", 40 }, { "backgroundcolor", Tools.ColorRenlevexFrame } }, false, (s1, o, s2) => {
				if(s1== "SWITCH") {
					gDic["spendplanto"] = s2;
				}
			}), 20);
			lpp.MainScroll.ChildAddSpace(10);
		}

		// Defaults the currency to the first entry when none is named; the sum field's button
		// picks another currency.
		if (Utils.DicValueString(gDic, "spendsumcurrency") == "") {
			if (gCurrencyList.Count > 0) {
				gDic["spendsumcurrencyid"] = Utils.DicValueString(gCurrencyList[0], "Id");
				gDic["spendsumcurrency"] = Utils.DicValueString(gCurrencyList[0], "Name");
			}
		}
		lsum = new TornevioEdit(TornevioEditType.Edit, "сумма", (Utils.DicValueString(gDic, "spendsum")), Tools.Width - 40, (i, a, e) => {
			if(a=="TextChanged") {
				gDic["spendsum"] = e.GetValue(1);
			}

			if (a == "Button") {
				lpp.DropListShow(e, gCurrencyList, "Id", "Name", Utils.DicValueString(gDic, "spendsumcurrencyid"), (v) => {
					gDic["spendsumcurrencyid"] = Utils.DicValueString(v, "Id");
					gDic["spendsumcurrency"] = Utils.DicValueString(v, "Name");

					e.SetButtonName(Utils.DicValueString(v, "Name"));
				});
			}
		}, true, (Utils.DicValueString(gDic, "spendsumcurrency")));
		lsum.SetEditMask(TornevioEditMask.Number);
		lpp.MainScroll.ChildAdd(lsum, 20);
		lpp.MainScroll.ChildAddSpace(10);

		// Defaults the mileage unit to the first entry the same way.
		if (Utils.DicValueString(gDic, "spendmileagetype") == "") {
			if (gMileageList.Count > 0) {
				gDic["spendmileagetypeid"] = Utils.DicValueString(gMileageList[0], "Id");
				gDic["spendmileagetype"] = Utils.DicValueString(gMileageList[0], "Name");
			}
		}
		lpp.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Edit, "пробег", Utils.DicValueString(gDic, "spendmileage"), Tools.Width - 40, (i, a, e) => {
			if (a == "TextChanged") {
				gDic["spendmileage"] = e.GetValue(1);
			}
			if (a == "Button") {
				lpp.DropListShow(e, gMileageList, "Id", "Name", Utils.DicValueString(gDic, "spendmileagetypeid"), (v) => {
					gDic["spendmileagetypeid"] = Utils.DicValueString(v, "Id");
					gDic["spendmileagetype"] = Utils.DicValueString(v, "Name");

					e.SetButtonName(Utils.DicValueString(v, "Name"));
				});
			}
		}, true, (Utils.DicValueString(gDic, "spendmileagetype"))), 20);
		lpp.MainScroll.ChildAddSpace(10);

		lpp.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Edit, "описание", Utils.DicValueString(gDic, "spendcomment"), Tools.Width - 40, (i, a, e) => {
			gDic["spendcomment"] = e.GetValue(1);
		}), 20);
		lpp.MainScroll.ChildAddSpace(20);

		string s4 = "Добавить";
		if (flag == 2) s4 = "Сохранить";
		// Builds the event body. EventId is sent only when editing and PointId only when a point
		// is chosen. The dd.MM.yyyy date text is converted with Utils.ToDateTime. Both adding and
		// editing post to Blog/Event.
		TornevioButton lbb = new TornevioButton(TornevioButtonType.Blue, s4, Tools.Width - 40, (o, e) => {
			Dictionary<string, object> d = new Dictionary<string, object>();
			d["CarId"] = Utils.DicValueString(App.Car, "CarId");
			if (Utils.DicValueString(gDic, "spendeventid") != "") d["EventId"] = Utils.DicValueString(gDic, "spendeventid");
			d["EventTypeId"] = Utils.DicValueInt(gDic, "spendtypeid");
			if (Utils.DicValueString(gDic, "spendpointid") != "") d["PointId"] = Utils.DicValueString(gDic, "spendpointid");
			d["EventDate"] = Utils.ToDateTime(Utils.DicValueString(gDic, "spenddate"));
			d["TotalCost"] = Utils.DicValueString(gDic, "spendsum");
			d["Currency"] = Utils.DicValueString(gDic, "spendsumcurrencyid");
			d["Description"] = Utils.DicValueString(gDic, "spendcomment");
			d["Mileage"] = Utils.DicValueString(gDic, "spendmileage");
			d["MileageUnits"] = Utils.DicValueString(gDic, "spendmileagetypeid");

			// Purchase parts are copied to a fixed set of fields, which leaves out display keys
			// such as caption, detail, Sum and checked.
			if (Utils.DicValueInt(gDic, "spendtypeid") == 2) {
				List<Dictionary<string, object>> ds2;
				ds2 = (List<Dictionary<string, object>>)Utils.DicValue(gDic, "spendparts");
				if(ds2!=null) {
					List<Dictionary<string, object>> df2 = new List<Dictionary<string, object>>();
					foreach (Dictionary<string, object> d2 in ds2) {
						df2.Add( new Dictionary<string, object> { 
							{ "Id", Utils.DicValueString(d2, "Id") },
							{ "PartName", Utils.DicValueString(d2, "PartName") },
							{ "CatalogId", Utils.DicValueString(d2, "CatalogId") },
							{ "CatalogName", Utils.DicValueString(d2, "CatalogName") },
							{ "Description", Utils.DicValueString(d2, "Description") },
							{ "Comments", Utils.DicValueString(d2, "Comments") },
							{ "Count", Utils.DicValueString(d2, "Count") },
							{ "Cost", Utils.DicValueString(d2, "Cost") },
							{ "PriceUrl", Utils.DicValueString(d2, "PriceUrl") }
						} );
					}
					d["Parts"] = df2;
				}
			}
			if (Utils.DicValueInt(gDic, "spendtypeid") == 3) {
				d["FuelTypeId"] = Utils.DicValueString(gDic, "spendfueltypeid");
				d["Count"] = Utils.DicValueString(gDic, "spendfuel");
				d["FillFullTank"] = Utils.DicValueString(gDic, "spendfulltank");
			}

			if (Utils.DicValueInt(gDic, "spendtypeid") == 5) {
				d["IncludePlanningTo"] = Utils.DicValueString(gDic, "spendplanto");
			}

			string url = App.urlroot2 + "Blog/Event";
			string data = Utils.JsonFromObject(d);
			Utils.PostUrlContent(url, (st) => {
				// On success it raises the app event "Tornevio_AddSpend", closes the form and
				// calls fin, which callers use to reload the journal.
				App.ToEvent("Tornevio_AddSpend", null);

				lpp.Close();
				fin();
			}, Error, data, App.Maintoken);
		});

		lpp.MainScroll.ChildAdd(lbb, 20);
		lpp.MainScroll.ChildAddSpace(20);
	}

	/// <summary>
	/// Public entry point for the add/edit form. Null data starts a new record with today's date
	/// and the first type, or the filtered type if a filter is set. A row dictionary fills the form
	/// for editing. Editing a purchase (type 2) first loads its parts, then shows the form.
	/// </summary>
	public static void SpendCardAddEdit(Dictionary<string, object> data, ContentPage page, Action fin) {
		if(gDic==null) gDic = new Dictionary<string, object>();

		string cap = "Новая запись";
		if (data == null) {
			gDic["spenddate"] = System.DateTime.Now.ToString("dd.MM.yyyy");

			if (gSpendTypeList.Count > 0) {
				gDic["spendtypeid"] = Utils.DicValueString(gSpendTypeList[0], "Id");
				gDic["spendtypename"] = Utils.DicValueString(gSpendTypeList[0], "Name");
				gDic["spendservicetypeid"] = Utils.DicValueString(gSpendTypeList[0], "ServiceTypeId");
			}

			// With a filter set, a new record starts on the matching type. Example: filter 3
			// selects the type whose Id is "3"; with no match the first type stays.
			if (dlFilter > 0) {
				for (int i = 1; i <= gSpendTypeList.Count; i++) {
					if (Utils.DicValueString(gSpendTypeList[i - 1], "Id") == dlFilter.ToString()) {
						gDic["spendtypeid"] = Utils.DicValueString(gSpendTypeList[i - 1], "Id");
						gDic["spendtypename"] = Utils.DicValueString(gSpendTypeList[i - 1], "Name");
						gDic["spendservicetypeid"] = Utils.DicValueString(gSpendTypeList[i - 1], "ServiceTypeId");
						break;
					}
				}
			}

			// Clears the remaining fields so values from an earlier form do not carry over into a
			// new record.
			gDic["spendpointname"] = "";
			gDic["spendpointid"] = "";
			gDic["spendsum"] = "";
			gDic["spendsumcurrencyid"] = "";
			gDic["spendcomment"] = "";
			gDic["spendmileage"] = "";
			gDic["spendmileagetypeid"] = "";
			gDic["spendfueltypeid"] = "";
			gDic["spendfueltype"] = "";
			gDic["spendfuel"] = "";
			gDic["spendeventid"] = "";
			gDic["spendfulltank"] = "";
			gDic["spendplanto"] = "";
		} else {
			gDic["spendeventid"] = Utils.DicValueString(data, "EventId");

			gDic["spenddate"] = Utils.DicValueDateTime(data, "DateEvent").ToString("dd.MM.yyyy");
			// The type is matched by EventTypeId; if nothing matches, the previous type stays in
			// gDic.
			foreach (Dictionary<string, object> d in gSpendTypeList) {
				if(Utils.DicValueString(d, "Id")== Utils.DicValueString(data, "EventTypeId")) {
					gDic["spendtypeid"] = Utils.DicValueString(d, "Id");
					gDic["spendtypename"] = Utils.DicValueString(d, "Name");
					gDic["spendservicetypeid"] = Utils.DicValueString(d, "ServiceTypeId");
					break;
				}
			}

			Dictionary<string, object> d1 = DictFromString(Utils.DicValueString(data, "Point"));
			gDic["spendpointname"] = Utils.DicValueString(d1, "Name");
			gDic["spendpointid"] = Utils.DicValueString(d1, "Id");
			gDic["spendsum"] = Utils.DicValueString(data, "Price");
			gDic["spendsumcurrencyid"] = Utils.DicValueString(data, "Currency");
			gDic["spendcomment"] = Utils.DicValueString(data, "Description");
			gDic["spendmileage"] = Utils.DicValueString(data, "Mileage");
			gDic["spendmileagetypeid"] = Utils.DicValueString(data, "MileageUnits");

			// The fuel type name is looked up in gFuelList so the litres button can show it; the
			// id is copied as is.
			if (Utils.DicValueInt(gDic, "spendtypeid") == 3) {
				foreach (Dictionary<string, object> d2 in gFuelList) {
					if (Utils.DicValueString(d2, "Id") == Utils.DicValueString(data, "FuelTypeId")) {
						gDic["spendfueltype"] = Utils.DicValueString(d2, "Name");
						break;
					}
				}

				gDic["spendfueltypeid"] = Utils.DicValueString(data, "FuelTypeId");
				gDic["spendfuel"] = Utils.DicValueString(data, "Count");
				gDic["spendfulltank"] = Utils.DicValueString(data, "IsFullTank");
			}
			if (Utils.DicValueInt(gDic, "spendtypeid") == 5) {
				gDic["spendplanto"] = Utils.DicValueString(data, "IncludePlanningTo");
			}
			cap = "Редактирование записи";
		}

		int flag = 1;
		if (data != null) flag = 2;
		if ((flag==1) | (Utils.DicValueInt(gDic, "spendtypeid") != 2)) {
			TornevioPopup lpp = new TornevioPopup("spendNewRecord", (AbsoluteLayout)page.Content, cap, null, true, true);
			SpendCardAddEditUpdate(flag, lpp, page, fin);
			lpp.Show();
		} else {
			// Parts of an edited purchase are loaded and prepared with flag 1, so each has
			// caption, detail and Sum before the purchase list can show them.
			ReloadDetail(Utils.DicValueString(data, "EventId"), page, (li3) => {
				PrepareDetail (1, li3);
				gDic["spendparts"] = li3;

				TornevioPopup lpp = new TornevioPopup("spendNewRecord", (AbsoluteLayout)page.Content, cap, null, true, true);
				SpendCardAddEditUpdate(flag, lpp, page, fin);
				lpp.Show();
			});
		}
	}
}
