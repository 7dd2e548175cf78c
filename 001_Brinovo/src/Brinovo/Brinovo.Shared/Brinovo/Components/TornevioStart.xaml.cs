/*
 * Builds a start screen for browsing catalogs. On first appearance it fetches a home payload, and
 * RefreshData turns the banners, tiles and price selections in it into a carousel, a header, a
 * two-column tile grid and a sideways product strip inside scrlG. The header is built twice: one
 * copy scrolls with the content, and the other sits in gTopPanel, which the Scrolled handler shows
 * once the scroll passes gTopPanelLevelShow, keeping the two strips' horizontal offsets matched.
 * Taps route through OpenCatalog or ClickMainMenu. The all-categories bar loads the category tree
 * once and shows it as a collapsible popup tracked in gExpanded.
 */
using Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brinovo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TornevioStart : ContentPage
	{
		/// <summary>
		/// Category tree fetched on the first tap of the all-categories bar and kept for the page's
		/// lifetime; null means it has not been loaded, and any later tap reuses it without a new
		/// request.
		/// </summary>
		Dictionary<string, object> LCatsGroupDic;

		/// <summary>
		/// Sticky copy of the header, hidden until the content scrolls past gTopPanelLevelShow.
		/// </summary>
		private AbsoluteLayout gTopPanel;
		/// <summary>
		/// Set in RefreshData to the scroll Y where the in-content header begins, so the sticky
		/// copy appears exactly when the scrolling one reaches the top.
		/// </summary>
		private double gTopPanelLevelShow;
		/// <summary>
		/// gTopScroll1 is the category strip inside the sticky panel and gTopScroll2 the one inside
		/// the scrolling content; both come from CreateHeader(1) and stay null until RefreshData
		/// runs.
		/// </summary>
		private RScrollView gTopScroll1, gTopScroll2;
		/// <summary>
		/// Stays true until the home payload first arrives; Error does not clear it, so a failed
		/// load is retried on the next OnAppearing, while a successful one is not repeated.
		/// </summary>
		private bool gStarting;
		/// <summary>
		/// SectionId values of the category popup nodes currently expanded; CategoryPopup clears it
		/// so each opening starts collapsed.
		/// </summary>
		private List<string> gExpanded;

		public TornevioStart()
		{
			gStarting = true;

			Tools.isRenlevex = true;
			// Applies the stored dark-theme flag, defaulting to false when it was never saved,
			// before the XAML is built.
			TornevioTools.RenlevexTheme((bool)Tools.ApplicationProperty("RenlevexDarkTheme", false));

			gExpanded = new List<string>();

			InitializeComponent();

			NavigationPage.SetHasNavigationBar(this, false);

			// Requests full-screen modal presentation on iOS; this platform-specific setting has
			// no effect elsewhere.
			Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<Xamarin.Forms.PlatformConfiguration.iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);

			scrlG.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
			scrlG.InitChildScroll();

			BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);

			TornevioTools.BottomMenu(main, "main", null);

			gTopPanel = new AbsoluteLayout();
			gTopPanel.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
			gTopPanel.IsVisible = false;
			// Added after the XAML children so that, in the AbsoluteLayout, it is drawn over the
			// scroll view.
			main.Children.Add(gTopPanel);

			SizeChanged += delegate (object sender, EventArgs e)
			{
				// Sizes the scroll view to the page minus the bottom tab bar and the bottom window
				// inset, recomputed on every size change such as rotation.
				AbsoluteLayout.SetLayoutBounds(scrlG, new Rectangle(0, 0, Width, Height - App.BottomTabBar - Tools.BottomWindow));
			};

			scrlG.Scrolled += delegate (object o, ScrolledEventArgs e)
			{
				// When the sticky panel is about to hide, the in-content strip is moved to the
				// sticky strip's horizontal offset, and the reverse when it is about to show, so
				// the visible strip never jumps. This must run before IsVisible is updated,
				// because the check relies on the visibility from the previous event.
				if (gTopPanel.IsVisible && scrlG.ScrollY <= gTopPanelLevelShow)
				{
					gTopScroll2.ScrollToAsync(gTopScroll1.ScrollX, 0, false);
				}
				if (!gTopPanel.IsVisible && scrlG.ScrollY > gTopPanelLevelShow)
				{
					gTopScroll1.ScrollToAsync(gTopScroll2.ScrollX, 0, false);
				}
				gTopPanel.IsVisible = scrlG.ScrollY > gTopPanelLevelShow;
			};
		}

		protected override void OnAppearing()
		{
			// Re-enables the page on every appearance.
			IsEnabled = true;

			PlatformApp.StatusBarStyle(Tools.ColorThemeDark);

			if (gStarting)
			{
				// One-shot 200 ms timer, since the callback returns false. On success gStarting is
				// cleared and the page is built; on failure Error runs and gStarting stays true.
				Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
				{
					main.IsEnabled = true;
					Utils.GetUrlContent(Tools.urlroot2 + "Home",
						delegate (string st)
						{
							gStarting = false;
							RefreshData(st);
						}, Error, App.Maintoken);
					return false;
				});
			}
		}

		/// <summary>
		/// Carousel item: ImageUrl is bound by the carousel template, and Data is a copy of the
		/// banner dictionary handed to ClickMainMenu on tap.
		/// </summary>
		public class Reclama
		{
			public Dictionary<string, object> Data { get; set; }
			public string ImageUrl { get; set; }
		}

		/// <summary>
		/// Открытие каталога
		/// </summary>
		private void OpenCatalog(Dictionary<string, object> d)
		{
			// Maps the tapped tile's caption to a TornevioCatalog argument, for example
			// "Оригинальные" opens TornevioCatalog(9). Captions must match those in
			// CreateHeader(1) and FillCategory exactly; an unmatched caption opens nothing. The
			// "id" values in FillCategory's items are not used here.
			if (Tools.DicValueString(d, "caption") == "Запчасти для легковых")
			{
				var c = new TornevioCatalog(1);
				Navigation.PushAsync(c);
			}
			if (Tools.DicValueString(d, "caption") == "Запчасти для ТО")
			{
				var c = new TornevioCatalog(2);
				Navigation.PushAsync(c);
			}
			if (Tools.DicValueString(d, "caption") == "Аксессуары")
			{
				var c = new TornevioCatalog(3);
				Navigation.PushAsync(c);
			}
			if (Tools.DicValueString(d, "caption") == "Оригинальные")
			{
				var c = new TornevioCatalog(9);
				Navigation.PushAsync(c);
			}
		}

		private void ReloadOilForCurrentCar(Action fin)
		{
			// Fills the shared TornevioTools.gUCatOilList with the oil group ids for App.Car, then
			// runs fin. When no car is selected or the list already exists, fin runs at once
			// without a request. If the request fails, Error is called and fin does not run.
			if (TornevioTools.gUCatOilList == null && App.Car != null)
			{
				TornevioTools.gUCatOilList = new List<string>();
				Utils.GetUrlContent(Tools.urlroot2 + "Catalogs/Oil/" + Tools.DicValueString(App.Car, "CarId"), delegate (string st)
				{
					var li = Utils.DatasetFromString(st, "", "");
					foreach (var d in li)
					{
						// Rows without a UCatGroupId are skipped.
						if (Tools.DicValueString(d, "UCatGroupId") != "")
						{
							TornevioTools.gUCatOilList.Add(Tools.DicValueString(d, "UCatGroupId"));
						}
					}

					fin();

				}, Error, App.Maintoken);
			}
			else
			{
				fin();
			}
		}

		// рекурсия для выдачи периклеточного дерева категорий
		private void CategoryPopupNodes(RScrollView scrl, Dictionary<string, object> d, int level, Action<Dictionary<string, object>> fin, TornevioPopup tornevio)
		{
			// Adds one bold section row for d, indented level * 30, with a plus or minus icon
			// depending on whether its SectionId is in gExpanded. Tapping it toggles that
			// membership and rebuilds the whole popup through FillCategory, rather than inserting
			// or removing rows. Only an expanded section walks its Nodes: children with a GroupId
			// become leaf rows that call fin, and children without one recurse as nested sections.
			// For example, a top-level header sits at margin 0, its leaves at 1 * 30 + 5 = 35, and
			// a nested header at 30.
			int rmarg = 30;
			// Наименование
			int foundActiveIndex = gExpanded.IndexOf(Tools.DicValueString(d, "SectionId"));
			var picExpanded = "renlevex_plus.png";
			if (foundActiveIndex >= 0)
				picExpanded = "renlevex_minus.png";
			scrl.ChildAdd(new TornevioCell
				(
					Utils.JsonFromObject(d),
					new Dictionary<string, object>() 
					{ 
						{ "caption", Tools.DicValueString(d, "sectionname").ToUpper() },
						{ "captioncolor", "FFFFFF" },
						{ "captionstyle", "Bold" },
						{ "rightmargin", level * rmarg },
						{ "height", 40 },
						{ "backgroundcolor", Tools.ColorRenlevexBlue },
						{ "image", picExpanded }
					},
					false,
					(s1, o1, s2) =>
					{
						var ind = gExpanded.IndexOf(Tools.DicValueString(d, "SectionId"));
						if (ind >= 0)
						{
							gExpanded.RemoveAt(ind);
						}
						else
						{
							gExpanded.Add(Tools.DicValueString(d, "SectionId"));
						}
						FillCategory(tornevio);
					}
				), level * 30);

			// Подкатегории
			level = level + 1;
			// A collapsed section stops after its header row.
			if (foundActiveIndex < 0) return;

			var nodes = Utils.DatasetFromString(Tools.DicValueString(d, "Nodes"), "", "");
			if (nodes.Count > 0)
			{
				foreach (var d2 in nodes)
				{
					if (Tools.DicValueString(d2, "GroupId") != "")
					{
						scrl.ChildAdd(new TornevioCell
							(
								Utils.JsonFromObject(d2),
								new Dictionary<string, object>() 
								{ 
									{ "caption", Tools.DicValueString(d2, "sectionname") },
									{ "captioncolor", "FFFFFF" },
									{ "rightmargin", level * rmarg },
									{ "height", 40 },
									{ "backgroundcolor", Tools.ColorRenlevexBlue }
								},
								false,
								(s1, o1, s2) =>
								{
									fin(d2);
								}
							), level * rmarg + 5);
					}
					else
					{
						// A child with neither a GroupId nor nodes of its own is dropped.
						if (Utils.DatasetFromString(Tools.DicValueString(d2, "Nodes"), "", "").Count > 0)
						{
							CategoryPopupNodes(scrl, d2, level, fin, tornevio);
						}
					}
				}
			}
		}

		private void FillCategory(TornevioPopup tornevio)
		{
			// Rebuilds the popup content from scratch, so expanding or collapsing a node redraws
			// the entire list.
			tornevio.MainScroll.ChildClear(true);
			int space = 25;

			List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
			li.Add(new Dictionary<string, object>() { { "id", "1" }, { "image", "renlevex_start_top1_b.png" }, { "caption", "Запчасти для ТО" }, { "captionstyle", "bold" } });
			li.Add(new Dictionary<string, object>() { { "id", "2" }, { "image", "renlevex_start_top2_b.png" }, { "caption", "Аксессуары" }, { "captionstyle", "bold" } });
			li.Add(new Dictionary<string, object>() { { "id", "5" }, { "image", "renlevex_start_top4_b.png" }, { "caption", "Оригинальные" }, { "captionstyle", "bold" }});
			li.Add(new Dictionary<string, object>() { { "id", "3" }, { "image", "renlevex_start_top3_b.png" }, { "caption", "Запчасти для легковых" }, { "captionstyle", "bold" } });
			int dy = tornevio.MainScroll.ChildY;
			// Lays the four fixed tiles out three per row. num counts tiles within the row, and
			// every tile in the row is reset to the row's top dy while ChildX advances one tile
			// width. The fourth tile (num > 3) starts a new row at the ChildY left by the previous
			// add. With Tools.Width 375 and space 25, each tile is about 108 wide, placed at x 25,
			// 133 and 241, and the fourth wraps back to x 25.
			int dx = space;
			int num = 0;
			foreach (var d in li)
			{
				num++;
				if (num > 3)
				{
					dy = tornevio.MainScroll.ChildY;
					dx = space;
					num = 1;
				}
				else
				{
					tornevio.MainScroll.ChildY = dy;
				}

				tornevio.MainScroll.ChildX = dx;
				tornevio.MainScroll.ChildAdd(Tools.ExCellItem((Tools.Width - space * 2) / 3, (Tools.Width - space * 2) / 3,
					new Dictionary<string, object>()
					{
						{ "image", Tools.DicValueString(d, "image")},
						{ "caption", Tools.DicValueString(d, "caption")},
						{ "captioncolor", "FFFFFF"},
						{ "border", 0}
					},
					(d2) =>
					{
						// Closes the popup first, then hands the tapped cell's dictionary to
						// OpenCatalog, which matches on its caption.
						tornevio.Close();
						OpenCatalog(d2);
					}), 0);
				dx += (Tools.Width - space * 2) / 3;
			}

			tornevio.MainScroll.ChildAddSeparator(10);

			// Reads the top-level nodes of LCatsGroupDic, which CategoryPopup callers load before
			// opening the popup.
			var nodes = Utils.DatasetFromString(Tools.DicValueString(LCatsGroupDic, "Nodes"), "", "");
			foreach (var d in nodes)
			{
				CategoryPopupNodes(tornevio.MainScroll, d, 0,
				(d2) =>
				{
					tornevio.Close();
					// A leaf tap closes the popup, makes sure the oil group list is loaded, then
					// opens TornevioUcat with the leaf's GroupId and section name.
					ReloadOilForCurrentCar(() =>
					{
						var cat = new TornevioUcat(Tools.DicValueString(d2, "GroupId"), Tools.DicValueString(d2, "sectionname"));
						Navigation.PushAsync(cat);
					});
				}, tornevio);
			}

			tornevio.MainScroll.ChildAddSpace(20);
		}

		private void CategoryPopup()
		{
			// Returns early when a popup element with this class name already exists in main, so
			// repeated taps do not stack popups.
			if (Utils.FindByClassName(main, "ExPopup_back_Start1") != null)
				return;

			var tornevio = new TornevioPopup("Start1", main, "", Tools.ColorRenlevexBlue, true, true, false);

			// Starts every opening with all sections collapsed.
			gExpanded.Clear();
			FillCategory(tornevio);

			tornevio.Show();
		}

		// создание шапки
		private View CreateHeader(int flag)
		{
			// Flag 1 builds a horizontally scrolling strip of four catalog tiles; RefreshData
			// casts the result to RScrollView. With Tools.Width 380, the sizes passed are 160 and
			// 100, with a top of 10.
			if (flag == 1)
			{
				double rw = Tools.Width / 3.8 + 60;
				double top = 10;

				List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
				li.Add(new Dictionary<string, object>() { { "image", "renlevex_start_top1.png" }, { "caption", "Запчасти для ТО" }, { "type", "MENU" }, { "captionstyle", "bold" } });
				li.Add(new Dictionary<string, object>() { { "image", "renlevex_start_top2.png" }, { "caption", "Аксессуары" }, { "type", "MENU" }, { "captionstyle", "bold" } });
				li.Add(new Dictionary<string, object>() { { "image", "renlevex_start_top4.png" }, { "caption", "Оригинальные" }, { "type", "MENU" }, { "captionstyle", "bold" } });
				li.Add(new Dictionary<string, object>() { { "image", "renlevex_start_top3.png" }, { "caption", "Запчасти для легковых" }, { "type", "MENU" }, { "captionstyle", "bold" } });
				return Tools.ExCellScrollSource((int)rw, (int)(Tools.Width / 3.8), (int)top, 4, li,
					(d2) =>
					{
						OpenCatalog(d2);
					}, false);
			}

			// Flag 2 builds the "all categories" bar. Its callback receives "CLICK" for the bar
			// body and "RIGHTBUTTON" for the right-hand search area.
			if (flag == 2)
			{
				return new TornevioCell("search",
					new Dictionary<string, object>()
					{
						{ "caption", "ВСЕ КАТЕГОРИИ" },
						{ "captionstyle", "Bold_Middle" },
						{ "image", Tools.ColorRenlevexScheme + "renlevex_category.png" },
						{ "imagesize", "10%" },
						{ "rightbutton", Tools.ColorRenlevexScheme + "renlevex_search.png" },
						{ "rightbuttonarea", "30%" },
						{ "backgroundcolor", Tools.ColorRenlevexBackground }
					},
					false,
					(s1, o1, s2) =>
					{
						if (s1 == "CLICK")
						{
							// The first click fetches the tree with a waiting indicator, stores it
							// and opens the popup; later clicks open it straight from the stored
							// tree.
							if (LCatsGroupDic == null)
							{
								var url = Tools.urlroot2 + "Catalogs/UCat/";
								Tools.Waiting(this, true);
								Utils.GetUrlContent(url, delegate (string st)
								{
									Tools.Waiting(this, false);
									LCatsGroupDic = Utils.DictFromString(st, "", "");
									CategoryPopup();
								}, Error, App.Maintoken);
							}
							else
							{
								CategoryPopup();
							}
						}
						if (s1 == "RIGHTBUTTON")
						{
							Navigation.PushAsync(new TornevioSearch(1));
						}
					});
			}

			// Any other flag yields null.
			return null;
		}

		private void FillHardcode(int flag, List<Dictionary<string, object>> li3)
		{
			// Appends fallback items to the caller's list: flag 1 adds three banners and flag 2
			// adds thirteen tiles. Each item carries a CatalogTypeId, plus a GroupId when
			// ClickMainMenu needs one.
			if (flag == 1)
			{
				li3.Add(new Dictionary<string, object>() 
				{ 
					{ "image", "renlevex_rec1.png" }, 
					{ "caption", "Аккумуляторы" }, 
					{ "type", "RECLAMA" }, 
					{ "captioncolor", "000000" }, 
					{ "captionstyle", "bold" }, 
					{ "CatalogTypeId", "300" }, 
					{ "GroupId", "8" }
				});
				li3.Add(new Dictionary<string, object>() 
				{ 
					{ "image", "renlevex_rec2.png" }, 
					{ "caption", "Аксессуары" }, 
					{ "type", "RECLAMA" }, 
					{ "captioncolor", "000000" }, 
					{ "captionstyle", "bold" }, 
					{ "CatalogTypeId", "52" }
				});
				li3.Add(new Dictionary<string, object>() 
				{ 
					{ "image", "renlevex_rec3.png" }, 
					{ "caption", "Масла моторные" }, 
					{ "type", "RECLAMA" }, 
					{ "captioncolor", "000000" }, 
					{ "captionstyle", "bold" }, 
					{ "CatalogTypeId", "300" }, 
					{ "GroupId", "3" }
				});
			}
			if (flag == 2)
			{
				li3.Add(new Dictionary<string, object>() { { "image", "ucat_1.png" }, { "caption", "Диски колёсные, литые" }, { "type", "CATALOG" }, { "captioncolor", "000000" }, { "captionstyle", "bold" }, { "CatalogTypeId", "300" }, { "GroupId", "1" } });
				li3.Add(new Dictionary<string, object>() { { "image", "ucat_3.png" }, { "caption", "Масла моторные" }, { "type", "CATALOG" }, { "captioncolor", "000000" }, { "captionstyle", "bold" }, { "CatalogTypeId", "300" }, { "GroupId", "3" } });
				li3.Add(new Dictionary<string, object>() { { "image", "ucat_8.png" }, { "caption", "Аккумуляторы" }, { "type", "CATALOG" }, { "captioncolor", "000000" }, { "captionstyle", "bold" }, { "CatalogTypeId", "300" }, { "GroupId", "8" } });
				li3.Add(new Dictionary<string, object>() { { "image", "ucat_66.png" }, { "caption", "Лампы" }, { "type", "CATALOG" }, { "captioncolor", "000000" }, { "captionstyle", "bold" }, { "CatalogTypeId", "300" }, { "GroupId", "66" } });
				li3.Add(new Dictionary<string, object>() { { "image", "ucat_174.png" }, { "caption", "Жидкости охлаждающие" }, { "type", "CATALOG" }, { "captioncolor", "000000" }, { "captionstyle", "bold" }, { "CatalogTypeId", "300" }, { "GroupId", "174" } });
				li3.Add(new Dictionary<string, object>() { { "image", "ucat_183.png" }, { "caption", "Предохранители" }, { "type", "CATALOG" }, { "captioncolor", "000000" }, { "captionstyle", "bold" }, { "CatalogTypeId", "300" }, { "GroupId", "183" } });
				li3.Add(new Dictionary<string, object>() { { "image", "ucat_216.png" }, { "caption", "Автокосметика" }, { "type", "CATALOG" }, { "captioncolor", "000000" }, { "captionstyle", "bold" }, { "CatalogTypeId", "300" }, { "GroupId", "216" } });
				li3.Add(new Dictionary<string, object>() { { "image", "ucat_303.png" }, { "caption", "Масла трансмиссионные" }, { "type", "CATALOG" }, { "captioncolor", "000000" }, { "captionstyle", "bold" }, { "CatalogTypeId", "300" }, { "GroupId", "303" } });
				li3.Add(new Dictionary<string, object>() { { "image", "ucat_304.png" }, { "caption", "Жидкости тормозны" }, { "type", "CATALOG" }, { "captioncolor", "000000" }, { "captionstyle", "bold" }, { "CatalogTypeId", "300" }, { "GroupId", "304" } });
				li3.Add(new Dictionary<string, object>() { { "image", "ucat_316.png" }, { "caption", "Детские автокресла" }, { "type", "CATALOG" }, { "captioncolor", "000000" }, { "captionstyle", "bold" }, { "CatalogTypeId", "300" }, { "GroupId", "316" } });
				li3.Add(new Dictionary<string, object>() { { "image", "ucat_339.png" }, { "caption", "Жидкости для омывателя стекла" }, { "type", "CATALOG" }, { "captioncolor", "000000" }, { "captionstyle", "bold" }, { "CatalogTypeId", "300" }, { "GroupId", "339" } });
				li3.Add(new Dictionary<string, object>() { { "image", "ucat_344.png" }, { "caption", "Видеорегистраторы" }, { "type", "CATALOG" }, { "captioncolor", "000000" }, { "captionstyle", "bold" }, { "CatalogTypeId", "300" }, { "GroupId", "344" } });
				li3.Add(new Dictionary<string, object>() { { "image", "ucat_345.png" }, { "caption", "Автомагнитолы" }, { "type", "CATALOG" }, { "captioncolor", "000000" }, { "captionstyle", "bold" }, { "CatalogTypeId", "300" }, { "GroupId", "345" } });
			}
			// Uppercases every caption in the list, including server items added before this call.
			foreach (var d in li3)
			{
				d["caption"] = d["caption"].ToString().ToUpper();
			}
		}

		private void ClickMainMenu(Dictionary<string, object> d)
		{
			// The checks are independent, so an item with both a Url and a known CatalogTypeId
			// opens the link and also navigates. An unknown CatalogTypeId without a Url does
			// nothing.
			if (Tools.DicValueString(d, "Url") != "")
			{
				PlatformApp.OpenUrl(Tools.DicValueString(d, "Url"));
			}
			if (Tools.DicValueString(d, "CatalogTypeId") == "300")
			{
				// Type "300" first ensures the oil group list for the current car, then opens
				// TornevioUcat with the item's GroupId and caption.
				ReloadOilForCurrentCar(() =>
				{
					var cat = new TornevioUcat(Tools.DicValueString(d, "GroupId"), Tools.DicValueString(d, "caption"));
					Navigation.PushAsync(cat);
				});
			}
			if (Tools.DicValueString(d, "CatalogTypeId") == "78")
			{
				Navigation.PushAsync(new TornevioSearch(2));
			}
			if (Tools.DicValueString(d, "CatalogTypeId") == "52")
			{
				Navigation.PushAsync(new TornevioCatalog(3));
			}
			if (Tools.DicValueString(d, "CatalogTypeId") == "1")
			{
				Navigation.PushAsync(new TornevioCatalog(9));
			}
			if (Tools.DicValueString(d, "CatalogTypeId") == "101")
			{
				Navigation.PushAsync(new TornevioCatalog(2));
			}
			if (Tools.DicValueString(d, "CatalogTypeId") == "203")
			{
				Navigation.PushAsync(new TornevioCatalog(4));
			}
		}

		private void RefreshData(string st)
		{
			scrlG.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
			// Clears previous content so the page can be rebuilt from a fresh payload.
			scrlG.ChildClear(true);

			Dictionary<string, object> d = Utils.DictFromString(st, "", "");

			List<Dictionary<string, object>> li3 = new List<Dictionary<string, object>>();
			// Converts each server banner into the dictionary shape used by cells and
			// ClickMainMenu. A GroupId is taken from the banner's nested Key JSON only for type
			// "300".
			foreach (var d1 in Utils.DatasetFromString(Tools.DicValueString(d, "Banners"), "", ""))
			{
				var d2 = new Dictionary<string, object>() 
				{ 
					{ "caption", Tools.DicValueString(d1, "Text").ToUpper() }, 
					{ "image", Tools.CorrectUrl(Tools.DicValueString(d1, "ImageUrl"), true) }, 
					{ "url", Tools.CorrectUrl(Tools.DicValueString(d1, "Url"), false) }, 
					{ "CatalogTypeId", Tools.DicValueString(d1, "CatalogTypeId") }
				};
				var d3 = Utils.DictFromString(Tools.DicValueString(d1, "Key"), "", "");
				if (Tools.DicValueString(d1, "CatalogTypeId") == "300")
				{
					d2["GroupId"] = Tools.DicValueString(d3, "GroupId");
				}
				li3.Add(d2);
			}
			// With no banners from the server, the fixed set is shown instead.
			if (li3.Count == 0)
			{
				FillHardcode(1, li3);
			}

			List<Reclama> grl = new List<Reclama>();
			foreach (var l3 in li3)
			{
				grl.Add(new Reclama()
				{
					ImageUrl = Tools.CorrectUrl(Tools.DicValueString(l3, "image"), true),
					Data = new Dictionary<string, object>(l3)
				});

			}

			var cr = new CarouselView();
			cr.ItemsSource = grl;
			cr.VerticalScrollBarVisibility = ScrollBarVisibility.Never;
			cr.HorizontalScrollBarVisibility = ScrollBarVisibility.Never;
			// One tap recognizer is shared by every image the template creates; it reads
			// cr.Position at tap time to pick the item, so the tapped image itself is never
			// inspected.
			var ctap = new TapGestureRecognizer();
			ctap.Tapped += (o, e) =>
			{
				ClickMainMenu(grl[cr.Position].Data);
			};
			// On iOS the carousel is shifted up by itop while its images are itop taller. With
			// Tools.Width 400, images are 400 by 245, the carousel is 401 by 202 at y -46, and
			// content continues at ChildY 157.
			int itop = 0;
			if (Tools.isIOS)
				itop = 45;
			cr.ItemTemplate = new DataTemplate(() =>
			{
				Image image = new Image();
				image.SetBinding(
									Image.SourceProperty,      // BindableProperty
									"ImageUrl",
									BindingMode.Default,       // Binding type∫
									null                       // value Converter
								);

				image.GestureRecognizers.Add(ctap);
				image.WidthRequest = Tools.Width;
				image.HeightRequest = Tools.Width / 2 + itop;
				image.Aspect = Aspect.Fill;
				return image;
			});
			cr.WidthRequest = Tools.Width + 1;
			cr.HeightRequest = Tools.Width / 2 + 2;
			AbsoluteLayout.SetLayoutBounds(cr, new Rectangle(-1, -1 - itop, cr.WidthRequest, cr.HeightRequest));
			scrlG.gMainLayer.Children.Add(cr);

			scrlG.ChildY = Tools.Width / 2 + 2 - itop;

			IndicatorView slideIndicator = new IndicatorView();
			// The dot count matches the number of carousel items.
			slideIndicator.Count = li3.Count;
			slideIndicator.Position = 3;
			slideIndicator.IndicatorColor = Color.FromRgba(255, 255, 255, 100);
			slideIndicator.SelectedIndicatorColor = Color.White;
			slideIndicator.HorizontalOptions = LayoutOptions.Start;

			AbsoluteLayout.SetLayoutBounds(slideIndicator, new Rectangle(10, 0 - itop / 2, Tools.Width, 50));
			scrlG.gMainLayer.Children.Add(slideIndicator);

			cr.IndicatorView = slideIndicator;

			// The threshold is the Y where the in-content header starts, so the sticky copy
			// appears just as the real one scrolls off.
			gTopPanelLevelShow = scrlG.ChildY;
			gTopScroll2 = (RScrollView)CreateHeader(1);
			scrlG.ChildAdd(gTopScroll2);
			scrlG.ChildAdd(CreateHeader(2));

			// Second, separate copies of both header parts go into the sticky panel, stacked one
			// over the other, and the panel's height is set to their sum.
			gTopScroll1 = (RScrollView)CreateHeader(1);
			AbsoluteLayout.SetLayoutBounds(gTopScroll1, new Rectangle(0, 0, Tools.Width, gTopScroll1.HeightRequest));
			gTopPanel.Children.Add(gTopScroll1);

			var gTopScroll3 = CreateHeader(2);
			AbsoluteLayout.SetLayoutBounds(gTopScroll3, new Rectangle(0, gTopScroll1.HeightRequest, Tools.Width, gTopScroll3.HeightRequest));
			gTopPanel.Children.Add(gTopScroll3);

			gTopPanel.HeightRequest = gTopScroll1.HeightRequest + gTopScroll3.HeightRequest;
			AbsoluteLayout.SetLayoutBounds(gTopPanel, new Rectangle(0, 0, Tools.Width, gTopPanel.HeightRequest));

			// строки
			List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();

			double hi = Tools.Width / 2;
			if (Tools.isIOS)
				hi += 45;

			// Tiles use the same mapping as banners, with GroupId taken from Key only for type
			// "300".
			foreach (var d1 in Utils.DatasetFromString(Tools.DicValueString(d, "Tiles"), "", ""))
			{
				var d2 = new Dictionary<string, object>() { { "caption", Tools.DicValueString(d1, "Text").ToUpper() }, { "image", Tools.CorrectUrl(Tools.DicValueString(d1, "ImageUrl"), true) }, { "type", "CATALOG" }, { "captioncolor", "000000" }, { "captionstyle", "bold" }, { "CatalogTypeId", Tools.DicValueString(d1, "CatalogTypeId") } };
				var d3 = Utils.DictFromString(Tools.DicValueString(d1, "Key"), "", "");
				if (Tools.DicValueString(d1, "CatalogTypeId") == "300")
				{
					d2["GroupId"] = Tools.DicValueString(d3, "GroupId");
				}
				li.Add(d2);
			}
			// Fewer than five server tiles triggers the fallback, which appends its thirteen tiles
			// after them.
			if (li.Count < 5)
			{
				FillHardcode(2, li);
			}

			if (li.Count > 3)
			{
				// Inserts a fixed request tile as the third entry; its CatalogTypeId "78" routes
				// to TornevioSearch(2).
				li.Insert(2, new Dictionary<string, object>()
				{
					{"image", Tools.ColorRenlevexScheme + "renlevex_bookmark.png" },
					{ "caption", "Поможем подобрать артикул по вашему запросу" },
					{ "type", "VIN" },
					{ "captioncolor", Tools.ColorRenlevexText },
					{ "captionalign", "start" },
					{ "CatalogTypeId", "78" }
				});
			}

			// Lays the tiles out two per row: each tile is 47.5% of the width with a 2.5% left
			// margin, and rows are wi * 1.06 apart. With Tools.Width 400, columns sit at x 10 and
			// 200, and rows are 201.4 apart.
			int num = 0;
			int numT = 0;
			double wi = Tools.Width * 0.475;
			double tp = scrlG.ChildY;
			double dy = Tools.Width * 0.025;
			foreach (var d1 in li)
			{
				num++;
				numT++;
				if (num > 2)
				{
					num = 1;
					tp += wi * 1.06;
				}
				scrlG.ChildX = (int)((num - 1) * wi + dy);
				scrlG.ChildY = (int)tp;
				scrlG.ChildAdd(Tools.ExCellItem(wi, wi * 1.06, d1,
					(d2) =>
					{
						ClickMainMenu(d2);
					}));
			}

			// Подборка по запчастям
			var ds2 = Utils.DatasetFromString(Tools.DicValueString(d, "TilePrices"), "", "");
			if (ds2.Count > 0)
			{

				// Declared before the menu so the menu's callback can capture it; that callback
				// only runs on user taps, after scrl2 has been assigned below.
				RScrollView scrl2 = null;

				scrlG.ChildAdd(new TornevioCell
					(
						"caption",
						new Dictionary<string, object>() 
						{ 
							{ "caption", "ПОДБОРКИ" },
							{ "captionstyle", "Bold" },
							{ "backgroundcolor", Tools.ColorRenlevexBackground },
							{ "captionalign", "center" }
						},
						false,
						null
					));

				List<Dictionary<string, object>> li2 = new List<Dictionary<string, object>>();
				int num1 = 0;
				foreach (var d1 in ds2)
				{
					num1++;
					var d2 = new Dictionary<string, object>() { { "caption", Tools.DicValueString(d1, "GroupName") } };
					// The first group is marked active in the menu, matching the initial
					// SelectSubGroup call at the end of this block.
					if (num1 == 1)
						d2["type"] = "MenuActive";
					li2.Add(d2);
				}

				hi = Tools.Width / 1.2;
				double bo = Tools.Width / 25;

				// Product cells open the product popup; this callback is passed to SelectSubGroup
				// for every cell it creates.
				Action<Dictionary<string, object>> OnClick = delegate (Dictionary<string, object> d2)
				{
					TornevioTools.ProductPopup(this, d2, true, false, false, null);
				};

				scrlG.ChildAdd(new TornevioMenu
				(
					li2,
					(d2) =>
					{
						SelectSubGroup(scrl2, ds2, Tools.DicValueString(d2, "caption"), (int)hi, (int)(Tools.Width / 2.5), (int)bo, 5, OnClick);
					}
				));

				var ds = new List<Dictionary<string, object>>();
				scrl2 = Tools.ExCellScrollSource((int)hi, (int)(Tools.Width / 2.5), (int)bo, 5, ds,
						(d2) =>
						{
							DisplayAlert("Ошибка", Tools.DicValueString(d2, "caption"), "OK");
						}, false);
				var cv = scrl2.Content;
				// Widens the strip content by 10.
				cv.WidthRequest = cv.WidthRequest + 10;

				scrlG.ChildAdd(scrl2);
				// Shows the first group's items on load.
				SelectSubGroup(scrl2, ds2, Tools.DicValueString(li2[0], "caption"), (int)hi, (int)(Tools.Width / 2.5), (int)bo, 5, OnClick);
			}

			scrlG.ChildScrollProcess();
		}

		private async void Error(string message)
		{
			// Hides any waiting indicator, then gives App.CheckAuthorize a chance to handle the
			// failure; when it returns true, no error dialog is shown.
			Tools.Waiting(this, false);
			if (await App.CheckAuthorize(main, this, null))
				return;

			Tools.MessageDialog(MessageDialogType.Error, "Ошибка", App.Message(message), "OK");
		}

		private void SelectSubGroup(RScrollView scrl, List<Dictionary<string, object>> dat,
			string groupname, int height, int width, int border, int space, Action<Dictionary<string, object>> click)
		{
			// Rebuilds the strip with items from every group whose GroupName equals groupname;
			// when no group matches, the strip stays empty. Each cell is width by height minus
			// twice the border, and ChildX moves by space after each cell. With Tools.Width 400,
			// cells are 160 by 301 with a gap of 5.
			scrl.ChildClear(true);
			foreach (var d1 in dat)
			{
				if (Tools.DicValueString(d1, "GroupName") == groupname)
				{
					foreach (var d2 in Utils.DatasetFromString(Tools.DicValueString(d1, "Items"), "", ""))
					{
						Dictionary<string, object> d = new Dictionary<string, object>();
						d["image"] = Tools.CorrectUrl(Tools.DicValueString(d2, "ImageUrl"), true);
						d["caption"] = Tools.DicValueString(d2, "CatalogName") + " " + Tools.DicValueString(d2, "PartNumber");
						d["caption"] = Tools.DicValueString(d2, "CatalogName") + " " + Tools.DicValueString(d2, "PartNumber");
						d["captionstyle"] = "bold";
						d["detail"] = Tools.DicValueString(d2, "Description");
						d["type"] = "ITEM";
						d["price"] = Tools.DicValueString(d2, "Price");
						// The delivery date is formatted for display.
						d["delivery"] = Tools.ToUserDate(Tools.DicValueDateTime(d2, "DeliveryDate"));
						// PartNumber and ProductId are kept in the cell data for the product popup
						// opened on tap.
						d["PartNumber"] = Tools.DicValueString(d2, "PartNumber");
						d["ProductId"] = Tools.DicValueString(d2, "ProductId");
						var ab = Tools.ExCellItem(width, height - border * 2, d, click);
						scrl.ChildAdd(ab);
						scrl.ChildX += space;
					}
				}
			}
		}
	}
}
