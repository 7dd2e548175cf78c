/*
 * Shows one catalog group as a scrolling list of product cards, loaded from the server in pages of
 * 50 and re-queried whenever the sort order or the filters change. DoFilter sends each request
 * with the current page, sort and filter values, and hands the response to UpdateCatalog, which
 * sets the page counter and card size before FillPage parses the items and builds the cells. gList
 * keeps every item loaded so far, so a later page only adds cells for its new items. gFilter holds
 * the filter definitions from the latest response, and gFilterOn holds the filter values already
 * sent to the server. The sort and filter popups edit local copies and only commit them, then
 * reload from the first page, when their confirm button is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Common;

namespace Brinovo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TornevioUcat : ContentPage
	{
		string gGroupId = "";
		int gXPos = 0;
		int gYLast = 0;
		int gPage = 0;
		bool gDownloadFinished;
		/// <summary>
		/// The initial sort key; SortPopup labels -3 as popularity, descending.
		/// </summary>
		int gSort = -3;
		List<Dictionary<string, object>> gList;
		/// <summary>
		/// Filter definitions taken from the last response; FilterPopup does nothing while this is
		/// still null.
		/// </summary>
		List<Dictionary<string, object>> gFilter;
		/// <summary>
		/// Filter values the server has already been told about, each with FilterId, FilterValue
		/// and FilterValueName; FilterPopup diffs its edits against this list.
		/// </summary>
		List<Dictionary<string, object>> gFilterOn;
		/// <summary>
		/// Left at DateTime.MinValue at first, so the first scroll to the bottom always passes the
		/// 3-second throttle.
		/// </summary>
		DateTime gLastSend;

		public TornevioUcat(string groupid, string caption)
		{
			InitializeComponent();
			gGroupId = groupid;
			Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
			On<iOS>().SetModalPresentationStyle(UIModalPresentationStyle.FullScreen);
			gFilterOn = new List<Dictionary<string, object>>();

			if (Tools.isRenlevex)
			{
				TornevioTools.BottomMenu(main, "", null);
			}
			else
			{
				TornevioTools.RenlevexTheme(App.gMenutype == 1 || App.gMenutype == 4);
				App.PrepareTab(this, main, "catalog");
			}

			scrlG.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);

			TornevioTools.TornevioCaption(main, caption.ToUpper(), Tools.ColorRenlevexScheme + "renlevex_popup_back.png", Tools.ColorRenlevexScheme + "renlevex_search.png", (s) =>
			{
				if (s == "left")
				{
					Navigation.PopAsync();
				}
				if (s == "right")
				{
					if (Tools.isRenlevex)
					{
						Navigation.PushAsync(new TornevioSearch(1, null));
					}
					else
					{
						App.MainMenuClick(this, main, "sect1", "row");
					}
				}

			});
			TornevioCell l1 = new TornevioCell("sortButton", new Dictionary<string, object> { { "caption", "Сортировка" }, { "captioncolor", Tools.ColorRenlevexText }, { "captionstyle", "bold" }, {
				"image", Tools.ColorRenlevexScheme + "renlevex_sort.png" }, { "rightmargin", Tools.Width / 2 }, { "height", 30 } }, false, (s1, o1, s2) =>
			{
				SortPopup();
			});
			TornevioCell l2 = new TornevioCell("filterButton", new Dictionary<string, object> { { "right", "Фильтры" }, { "rightcolor", Tools.ColorRenlevexText },
			{ "rightstyle", "bold" }, { "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" }, { "height", 30 }, {"rightmargin", Tools.Width / 2 } }, true, (s1, o1, s2)  =>
			{
				if (!Tools.TornevioPopupCheck(main, "FilterPopup"))
				{
					FilterPopup();
				}
			});
			main.Children.Add(l1);
			main.Children.Add(l2);

			// The sort and filter buttons share the top row, half the width each, and the scroll
			// view fills the rest of the height above the bottom tab bar and the bottom window
			// inset.
			SizeChanged += (sender, e) =>
			{
				double ypos = Tools.TopGrid;
				AbsoluteLayout.SetLayoutBounds(l1, new Rectangle(0, ypos, Tools.Width / 2, l1.HeightRequest));
				AbsoluteLayout.SetLayoutBounds(l2, new Rectangle(Tools.Width / 2, ypos, Tools.Width / 2, l1.HeightRequest));
				ypos += l1.HeightRequest + 5;
				AbsoluteLayout.SetLayoutBounds(scrlG, new Rectangle(0, ypos, Width, Height - App.BottomTabBar - ypos - Tools.BottomWindow));
			};
			scrlG.InitChildScroll();

			// The first load sends no filters and resets the list through UpdateCatalog(true,
			// ...).
			DoFilter(false, null, (st) =>
			{
				UpdateCatalog(true, st);

			});

			scrlG.Scrolled += (s2, e2) => {
				// Loads the next page when the last row comes into view, at most once every 3
				// seconds and only until a page with fewer than 50 items has arrived.
				if (scrlG.LastVisibleRow + 1 >= scrlG.RowCount)
				{
					if ((DateTime.Now - gLastSend).TotalSeconds > 3)
					{
						gLastSend = DateTime.Now;
						if (!gDownloadFinished)
						{
							DoFilter(false, null, (st) =>
							{
								UpdateCatalog(false, st);
							});
						}
					}
				}
			};
		}

		void SortPopup()
		{

			// The choice is kept in this local until the button is pressed, so closing the popup
			// another way leaves gSort unchanged.
			int oldsort = gSort;
			TornevioPopup pop = new TornevioPopup("SortPopup", main, "Сортировка", Tools.ColorRenlevexFrame, true, true, false);

			// The labels pair each positive key with ascending order and its negative with
			// descending, with the absolute value choosing the field.
			foreach (Dictionary<string, object> d in new List<Dictionary<string, object>> {
				new Dictionary<string, object> { { "key", 3}, {"name", "По популярности, по возрастанию" } },
				new Dictionary<string, object> { { "key", -3}, {"name", "По популярности, по убыванию" } },
				new Dictionary<string, object> { { "key", 1}, {"name", "По модели, по возрастанию" } },
				new Dictionary<string, object> { { "key", -1}, {"name", "По модели, по убыванию" } },
				new Dictionary<string, object> { { "key", 2}, {"name", "По цене, по возрастанию" } },
				new Dictionary<string, object> { { "key", -2}, {"name", "По цене, по убыванию" } },
				new Dictionary<string, object> { { "key", 4}, {"name", "По сроку доставки, по возрастанию" } },
				new Dictionary<string, object> { { "key", -4}, {"name", "По сроку доставки, по убыванию" } },


			}) {
				d["radiogroup"] = 1;
				pop.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(d), new Dictionary<string, object> { { "caption", Tools.DicValueString(d, "name") },
				{ "captionstyle", "bold" }, { "radio", oldsort == Tools.DicValueInt(d, "key") }, { "height", 40 }, { "radiogroup", 1 }, { "backgroundcolor", Tools.ColorRenlevexFrame } },
				false, (s1, o, s2) =>
				{
					// Only a cell whose radio ends up selected updates the pending choice.
					pop.MainScroll.ChildSelectRadio(o, (l, b) =>
					{
						if (b)
						{
							oldsort = Tools.DicValueInt(d, "key");
						}
					});
				}), 10);
			}
			pop.MainScroll.ChildAddSpace(20);
			pop.MainScroll.ChildAdd(new TornevioButton(Common.TornevioButtonType.Blue, "Сортировать", Tools.Width - 40, (o1, e1) =>
			{
				pop.Close();
				gSort = oldsort;
				DoFilter(false, null, (st) =>
				{
					UpdateCatalog(true, st);
				});
			}), 20);
			pop.MainScroll.ChildAddSpace(20);
			pop.Show();
		}

		/// <summary>
		/// Sends the catalog query for the group and office; with remove set it issues a DELETE
		/// carrying the filter values to drop, otherwise a POST carrying values to add. The page
		/// number is sent as it stands, because UpdateCatalog only moves gPage after the response
		/// arrives. On failure Error runs instead of fin, and it also clears the waiting indicator.
		/// </summary>
		void DoFilter(bool remove, List<string> filter, Action<string> fin)
		{
			Dictionary<string, object> p = new Dictionary<string, object>();
			p["pageSize"] = 50;
			p["pageNumber"] = gPage;
			p["Order"] = gSort;
			if (filter!=null) {
				p["FiltersValue"] = filter;
			}
			string url = Tools.urlroot2 + "Catalogs/UCat/" + Tools.DicValueString(App.UserDic, "OfficeId") + "/" + gGroupId;
            Tools.Waiting(this, true);
            if (remove)
			{
				Utils.DeleteUrlContent(url, (st) => {
					Tools.Waiting(this, false);
					fin(st);

				}, Error, Utils.JsonFromObject(p), App.Maintoken);
			} else {
				Utils.PostUrlContent(url, (st) => {
					Tools.Waiting(this, false);
					fin(st);
				}, Error, Utils.JsonFromObject(p), App.Maintoken);
			}

		}

		/// <summary>
		/// A start load sets gPage to 1, clears the finished flag and empties gList, while a
		/// follow-up load just increments gPage. Two-column mode, read from an app property that
		/// defaults to true, sizes cards at half the screen width and 1.8 times that height; with
		/// width 360 that gives 180 by 324, against 360 by 120 in single-column mode.
		/// </summary>
		void UpdateCatalog(bool start, string data)
		{
			if (start)
			{
				gPage = 1;
				gDownloadFinished = false;
				if (gList != null)
				{
					gList.Clear();
				}
			}
			else
			{
				gPage++;
			}

			bool dubl = (bool)Tools.ApplicationProperty("RenlevexDoubleCard", true);
			int iw = Tools.Width;
			int ih = Tools.Width / 3;
			if (dubl)
			{
				iw = Tools.Width / 2;
				ih = (int)(iw * 1.8);
			}

			FillPage(data, iw, ih, dubl, !start);
		}
		void FilterPopup()
		{

			if (gFilter == null)
			{
				return;
			}


			List<string> afilter = new List<string>();
			List<string> dfilter = new List<string>();
			// Edits go into this copy of the list, so the committed gFilterOn only changes when
			// the button is pressed.
			List<Dictionary<string, object>> filterOn = new List<Dictionary<string, object>>(gFilterOn);
			TornevioPopup ag = null;

			// сначала формируем фильтры на сервер, только потом делоаем запрос отфильтрованного каталога

			TornevioButton lb = new TornevioButton(Common.TornevioButtonType.Blue, "Фильтровать", Tools.Width - 40, (o, e1) =>
			{
				// Turns the edited list into removals and additions by FilterId: a changed value
				// removes the old value and adds the new one, a new id is added, and a committed
				// id that no longer appears is removed. For example, committed {5:"a"} and edited
				// {5:"b", 7:"c"} give dfilter ["a"] and afilter ["b","c"].
				foreach (Dictionary<string, object> op in gFilterOn)
				{
					op["founded"] = false;
				}

				foreach (Dictionary<string, object> d in filterOn)
				{
					bool founded = false;
					foreach (Dictionary<string, object> d2 in gFilterOn)
					{
						if (Common.Tools.DicValueInt(d2, "FilterId") == Common.Tools.DicValueInt(d, "FilterId"))
						{
							d2["founded"] = true;
							founded = true;
							if (Common.Tools.DicValueString(d, "FilterValue") != Common.Tools.DicValueString(d2, "FilterValue"))
							{
								dfilter.Add(Common.Tools.DicValueString(d2, "FilterValue"));
								afilter.Add(Common.Tools.DicValueString(d, "FilterValue"));
							}
							break;
						}
					}
					if (!founded)
					{
						afilter.Add(Common.Tools.DicValueString(d, "FilterValue"));
					}
				}
				foreach (Dictionary<string, object> d in gFilterOn)
				{
					if (!Common.Tools.DicValueBoolean(d, "founded"))
					{
						dfilter.Add(Common.Tools.DicValueString(d, "FilterValue"));
					}
				}

				gFilterOn = new List<Dictionary<string, object>>(filterOn);

				ag.Close();

				// Removals go first as a DELETE, then additions as a POST, and only the last
				// response rebuilds the catalog. If nothing changed, the popup just closes without
				// a request.
				if (dfilter.Count > 0)
				{
					DoFilter(true, dfilter, (data) =>
					{
						if (afilter.Count > 0)
						{
							DoFilter(false, afilter, (data2) =>
							{
								UpdateCatalog(true, data2);

							});
						}
						else
						{
							UpdateCatalog(true, data);
						}
					});
				}
				else
				{
					if (afilter.Count > 0)
					{
						DoFilter(false, afilter, (data2) =>
						{
							UpdateCatalog(true, data2);
						});

					}
				}
			});


			// Created after the button but before it can be pressed, so the button's lambda always
			// sees the assigned popup.
			ag = new TornevioPopup("FilterPopup", main, "Фильтры", Tools.ColorRenlevexFrame, true, true, false);

			foreach (Dictionary<string, object> d in gFilter) {
				// Strips HTML from the filter name in place, inside the shared gFilter list.
				d["FilterName"] = Tools.TrimHtml(Tools.DicValueString(d, "FilterName"));
				// Prefills each combo with the display name of the value currently chosen in the
				// edited list.
				string oldvalue = "";
				foreach (Dictionary<string, object> d2 in filterOn)
				{
					if (Common.Tools.DicValueInt(d2, "FilterId") == Common.Tools.DicValueInt(d, "FilterId"))
					{
						oldvalue = Common.Tools.DicValueString(d2, "FilterValueName");
						break;
					}
				}
				ag.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.ComboWithClose, Tools.DicValueString(d, "FilterName"), oldvalue, Tools.Width - 40, (i, s, e) => {
					if (s == "Focused")
					{
						// Waits 500 ms, hides the keyboard, then shows the filter's values for
						// picking; returning false stops the timer after one run.
						Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
						{
							PlatformApp.HideKeyboard();
							// давай создадим список значений параметра
							List<Dictionary<string, object>> listValue = Utils.DatasetFromString(Tools.DicValueString(d, "Values"));
							foreach (Dictionary<string, object> d3 in listValue)
							{
								d3["Name"] = Tools.TrimHtml(Tools.DicValueString(d3, "Name"));
							}
							TornevioTools.TornevioPopupList(this, Tools.DicValueString(d, "FilterName"), listValue, "Value", "Name", "", (Dictionary<string, object> d1) => {
								e.SetValue(TornevioEdit.EditLable, Tools.DicValueString(d1, "Name"));

								// Replaces any existing entry for this FilterId, so the edited
								// list holds at most one value per filter.
								foreach (Dictionary<string, object> d2 in filterOn)
								{
									if (Tools.DicValueInt(d2, "FilterId") == Tools.DicValueInt(d, "FilterId"))
									{
										filterOn.Remove(d2);
										break;
									}
								}
								filterOn.Add(new Dictionary<string, object> {
													{ "FilterId", Tools.DicValueInt(d, "FilterId") },
													{ "FilterValueName", Tools.DicValueString(d1, "Name")  },
													{ "FilterValue", Tools.DicValueString(d1, "Value")  },

											});
							});
							return false;
						});
					}
					if (s == "Button")
					{
					// удаляем фильтр
					foreach (Dictionary<string, object> d2 in filterOn)
						{
							if (Tools.DicValueInt(d2, "FilterId") == Tools.DicValueInt(d, "FilterId"))
							{
								filterOn.Remove(d2);
								break;
							}
						}
						e.SetValue(TornevioEdit.EditLable, "");
					}
				}, true, "",""), 20);
			}

			ag.MainScroll.ChildAddSpace(20);
			ag.MainScroll.ChildAdd(lb, 20);
			ag.MainScroll.ChildAddSpace(20);

			ag.Show();
		}

		/// <summary>
		/// startind is the 1-based index of the first item to render. In append mode it is set past
		/// the items already shown before the new page is added, so only the new items get cells. A
		/// page with fewer than 50 items marks the download as finished.
		/// </summary>
		void FillPage(string st, double iw, double ih, bool dubl, bool append)
		{
			int startind = 1;
			if (!append)
			{
				scrlG.ChildClear(true);
			}

			if (gList == null)
			{
				gList = new List<Dictionary<string, object>>();
			}

			if (st != null)
			{
				Dictionary<string, object> data = Utils.DictFromString(st);
				gFilter = Utils.DatasetFromString(Tools.DicValueString(data, "Filters"));
				List<Dictionary<string, object>> added = Utils.DatasetFromString(Tools.DicValueString(data, "Items"));
				if (append)
				{
					startind = gList.Count + 1;
				}
				foreach (Dictionary<string, object> d in added)
				{
					gList.Add(new Dictionary<string, object>(d));
				}
				if (added.Count < 50)
				{
					gDownloadFinished = true;
				}

			}

			StackOrientation st1 = StackOrientation.Horizontal;
			if (dubl)
			{
				st1 = StackOrientation.Vertical;
			}
			// For groups listed in TornevioTools.gUCatOilList, a fresh load adds a "VIN" link cell
			// in third position, or at the end when the list has three or fewer items.
			if ((!append) && (TornevioTools.gUCatOilList != null) && (TornevioTools.gUCatOilList.IndexOf(gGroupId) >= 0))
			{
				// сначала создаем ячейку
				Dictionary<string, object> v2 = new Dictionary<string, object>();
				v2["detail"] = "Каталог масел для Вашего автомобиля";
				v2["detailalign"] = "start";
				v2["detailcolor"] = Tools.ColorRenlevexText;
				if (st1 == StackOrientation.Vertical)
				{
					v2["image"] = Tools.ColorRenlevexScheme + "renlevex_bookmark4.png";

				}
				else
				{
					v2["image"] = Tools.ColorRenlevexScheme + "renlevex_bookmark.png";
				}
				v2["type"] = "VIN";
				v2["right"] = "Перейти";
				v2["rightstyle"] = "BigBold";
				v2["rightcolor"] = "FFFFFF";
				v2["rightbackgroundcolor"] = Tools.ColorRenlevexBlue;
				if (gList.Count > 3)
				{
					gList.Insert(2, v2);
				}
				else
				{
					gList.Add(v2);
				}

			}

			if ((gList != null) && (gList.Count > 0))
			{
				if (!append)
				{
					gXPos = 0;
				}

				// определяем - это невидимый каталог, или где видимость есть
				bool ddesc = false;
				// The description area is kept only when one of the first three items has a
				// Description. That check runs only when there are more than three items;
				// otherwise the card height always loses two lines of small text.
				if (gList.Count > 3)
				{
					for (int i = 1; i <= 3; i++)
					{
						if (Tools.DicValueString(gList[i - 1], "Description") != "")
						{
							ddesc = true;
							break;
						}
					}
				}
				if (!ddesc)
				{
					Xamarin.Forms.Size sz = PlatformApp.StringSize("12\r\n12", "", Tools.FontSmall, 1000);
					ih -= sz.Height;                   
				}

				// tec starts at 2, so the first card always opens a new row. Cards then alternate
				// between the left slot (tec 1) and the right slot, offset by the card width, and
				// a row is added to the scroll view once the next row begins. Each call starts a
				// new row, even when appending.
				int tec = 2;
				AbsoluteLayout acur = null;
				for (int i = startind; i <= gList.Count; i++)
				{
					Dictionary<string, object> d = gList[i - 1];
					TornevioCatalogCell lb = null;
					if (Tools.DicValueString(d, "type") == "VIN")
					{

						lb = new TornevioCatalogCell(Utils.JsonFromObject(d), d, st1, iw, ih, (s) =>
						{
							TornevioCatalog pp = new TornevioCatalog(4, new Dictionary<string, object> { { "groupid", gGroupId } });
							Navigation.PushAsync(pp);
						});
					}
					else
					{
						lb = new TornevioCatalogCell(Utils.JsonFromObject(d), new Dictionary<string, object> {
							{ "caption", Tools.DicValueString(d, "Title") } ,{"captionstyle", "bold" },
							{ "detail", Tools.DicValueString(d, "Description") }, {"Image",
								Tools.CorrectUrl(Tools.DicValueString(d, "ImageUrl"),true).Replace("&Size=100x100","&Size=500x500") },
							{ "right", Tools.DicValueString(d, "PriceString") } ,{"rightstyle", "BigBold" }, { "rightcolor", Tools.ColorRenlevexBlue }
						}, st1, iw, ih, (s) =>
						{
							// Converts HTML line breaks in Details to text line breaks for the
							// product popup.
							d["dopinfo"] = Tools.DicValueString(d, "Details").Replace("<br/>", "\r\n");
							d["dopcaption"] = Tools.DicValueString(d, "Title");
							TornevioTools.ProductPopup(this, d, true, false, false, (s2) =>
							{
								// When the product popup reports "CARD", the basket is reloaded
								// and the menu or tab bar is rebuilt so they show it.
								if (s2 == "CARD")
								{
									App.ReloadBasket(() => {
										// перегенерируем все основные страницы
										if (Common.Tools.isRenlevex)
										{
											TornevioTools.BottomMenu(main, "", null);
										}
										else
										{

											TornevioTools.RenlevexTheme(App.gMenutype == 1 || App.gMenutype == 4);
											App.PrepareTab(this, main, "catalog");
										}
									});
									Tools.ToEvent("Tornevio_UcatBasket");
								}
							});
						});
					}
					if (!dubl)
					{
						scrlG.ChildAdd(lb);
					}
					else
					{
						tec++;
						if (tec > 2)
						{
							tec = 1;
							if (acur != null)
							{
								scrlG.ChildAdd(acur);
							}
							acur = new AbsoluteLayout();
						}
						if (tec == 1)
						{
							acur.Children.Add(lb, new Point(0, 0));
							acur.WidthRequest = Tools.Width;
							acur.HeightRequest = lb.HeightRequest;
						}
						else
						{
							acur.Children.Add(lb, new Point(lb.WidthRequest, 0));
						}
					}
				}
				// Adds the last row, which the loop does not flush because no next row follows it.
				if (dubl && acur != null)
				{
					scrlG.ChildAdd(acur);                    
				}
			}
			// The empty message appears only on a fresh load that produced no items at all.
			if ((!append) && (gList.Count == 0))
			{
				scrlG.ChildAddLabel("К сожалению этот каталог пуст", "", Tools.ColorRenlevexGrayText, TextAlignment.Center);
			}
			scrlG.ChildFinish();
		}

		/// <summary>
		/// Hides the waiting indicator, and shows an error dialog only when App.CheckAuthorize
		/// returns false.
		/// </summary>
		async void Error(string message)
		{
			Tools.Waiting(this, false);
			if (await App.CheckAuthorize(main, this, null))
			{
				return;
			}
			Tools.MessageDialog(MessageDialogType.Error, "Ошибка", App.Message(message));

		}

		/// <summary>
		/// Outside Renlevex mode the theme and tab bar are set up again each time the page appears,
		/// as the constructor did.
		/// </summary>
		protected override void OnAppearing()
		{
			PlatformApp.StatusBarStyle(Tools.ColorThemeDark);
			IsEnabled = true;
			if (!Tools.isRenlevex)
			{
				TornevioTools.RenlevexTheme(App.gMenutype == 1 || App.gMenutype == 4);
				App.PrepareTab(this, main, "catalog");
			}
		}
	}
}
