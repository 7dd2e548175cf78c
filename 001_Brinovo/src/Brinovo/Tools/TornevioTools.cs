/*
 * Builds popup cards for a product, an office and a point on top of a page's AbsoluteLayout, and
 * wraps the reload of the garage car list. The product card first loads product data and, when
 * asked, its price rows from the server. RebuildProductCard then lays out the image, description,
 * volume variants, price radio rows and a basket section, and picking a volume reloads and
 * rebuilds the same popup. Office and point cards fill gDic, from a server call or from a copy of
 * the passed dictionary, and render address, hours, phones, a map button and a confirm button.
 * Every card writes the static gDic and gPage, so opening one card replaces the data of the one
 * before, and server failures go through Error.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Common;

namespace Brinovo
{
	internal partial class TornevioTools
	{
		/// <summary>
		/// Working data of the card that is open: product card keys such as CardProductId,
		/// CardBasketProductID and CardCount, or the office or point record. It must exist before
		/// ReloadProduct runs, because that method writes into it straight away.
		/// </summary>
		static Dictionary <string, object> gDic;
		/// <summary>
		/// Product record from the Catalog/Product request. RebuildProductCard reads it, and
		/// ProductCard adds IsOriginal to it after loading.
		/// </summary>
		static Dictionary<string, object> gProductDic;

		/// <summary>
		/// Price rows from the Price request. Rows whose ProductID differs from the card's product
		/// are counted as analogs.
		/// </summary>
		public static List<Dictionary<string, object>> gProductList;
		public static List<Dictionary<string, object>> gOfficeList;
		public static List<Dictionary<string, object>> gPointList;
		public static List<Dictionary<string, object>> gNewCarTypeList;
		public static List<Dictionary<string, object>> gNewCarConstList;

		/// <summary>
		/// Office list response. SelectOffice searches its "Items" value.
		/// </summary>
		private static Dictionary<string, object> gOfficeDic;
		/// <summary>
		/// Page of the most recently opened card. The basket callback and the map buttons use it
		/// after the opening call has returned.
		/// </summary>
		private static ContentPage gPage;
		static int gflag;
		static TornevioEdit gNewCarVinE, gNewCarTypeE, gNewCarProducerE, gNewCarYearE, gNewCarModelE;
		static TornevioEdit gNewCarModelTypeE, gNewCarEngineE, gNewCarPowerE, gNewCarPrivodE, gNewCarFuelE;
		static TornevioEdit gNewCarVolumeE, gNewCarKuzovE;
		static Xamarin.Forms.Point gNewCarYear;
		static TornevioButton gButton;
		static string gFilter;
		public static List<string> gUCatOilList;

		// список автомобилей гаража (App.CarList)
		public static void ReloadCars(Action ok, Action<string> err, bool force = false)
		{
			// Turns the failure callback of App.ReloadCars into a call of err with a fixed message
			// that asks the user to retry. force is passed through unchanged.
			App.ReloadCars(null, ok, () => err("Ошибка загрузки списка автомобилей. Повторите операцию еще раз."), force);
		}

		#region Product Card

		/// <summary>
		/// Loads product data, then calls fin. The waiting indicator is shown first and hidden on
		/// each completion path, and Error handles request failures. When forceprice is set, a
		/// second POST to Price fills gProductList before fin runs.
		/// </summary>
		static void ReloadProduct(ContentPage page, string prodid, string partnumber, string caid, bool forceprice, Action fin)
		{
			// The id is recorded before any request, so the basket and "show" buttons read the
			// product that was requested last.
			gDic["CardProductId"] = prodid;

			Tools.Waiting(page, true);

			// With no product id but a catalog id, the product id is resolved first by part
			// number. The method then calls itself with the id it found.
			if ((prodid == null || prodid == "") && caid != null)
			{
				// если id товара нет, но задан id каталога - ищем товар в каталоге по номеру
				string url = Tools.urlroot2 + "Price/Catalogs/" + Utils.EncodeUrl(partnumber);
				Utils.GetUrlContent(url, (string stp) =>
				{
					List<Dictionary<string, object>> datas = Utils.DatasetFromString(stp);
					foreach (Dictionary<string, object> d5 in datas)
					{
						if (Tools.DicValueString(d5, "Id") == caid)
						{
							// In the matching catalog row, CaId becomes the product id. Its Id
							// must equal caid, which ProductCard fills from ProducerId. If no row
							// matches, the indicator is hidden and fin is never called.
							ReloadProduct(page, Tools.DicValueString(d5, "CaId"), partnumber, caid, forceprice, fin);
							return;
						}
					}
					Tools.Waiting(page, false);
				}, Error, App.Maintoken);
				return;
			}

			string url1 = Tools.urlroot2 + "Catalog/Product/" + prodid;

			Utils.GetUrlContent(url1, (string stp) =>
			{
				gProductDic = Utils.DictFromString(stp);
				if (forceprice)
				{
					// теперь запросим данные из прайса с учетом возможности появления новой строчки в корзине товара
					string url = Tools.urlroot2 + "Price";
					Dictionary<string, object> d = new Dictionary<string, object>();
					// Only an empty prodid falls back to PartNumber. The Price request identifies
					// the product by exactly one of the two keys.
					if (prodid != "")
						d["ProductId"] = prodid;
					else
						d["PartNumber"] = partnumber;
					string postdata = Utils.JsonFromObject(d);

					Utils.PostUrlContent(url, (string st) =>
					{
						Tools.Waiting(page, false);
						// The response is a dictionary whose "Parts" value is itself a serialized
						// dataset, so it is parsed twice.
						gProductList = Utils.DatasetFromString(Tools.DicValueString(Utils.DictFromString(st), "Parts"));
						fin();
					}, Error, postdata, App.Maintoken);
				}
				else
				{
					Tools.Waiting(page, false);
					fin();
				}
			}, Error, App.Maintoken);
		}

		/// <summary>
		/// Opens the product card popup. When Tools.TornevioPopupCheck returns true for the name
		/// "ProductCard", the call does nothing. mdic supplies ProductId, PartNumber, ProducerId
		/// (used as the catalog id) and IsOriginal.
		/// </summary>
		public static void ProductCard(ContentPage page, Dictionary<string, object> mdic, bool analogs, Action fin)
		{
			if (Tools.TornevioPopupCheck((AbsoluteLayout)page.Content, "ProductCard"))
				return;

			// gDic is replaced before ReloadProduct, because ReloadProduct writes CardProductId
			// into it on its first line.
			gPage = page;
			// данные карточки товара
			gDic = new Dictionary<string, object>();
			ReloadProduct(page, Tools.DicValueString(mdic, "ProductId"), Tools.DicValueString(mdic, "PartNumber"), Tools.DicValueString(mdic, "ProducerId"), true, () =>
			{
				// IsOriginal comes from the caller's row, not from the catalog response. It
				// decides whether the "Подходит ли к VIN?" button appears.
				gProductDic["IsOriginal"] = Tools.DicValueString(mdic, "IsOriginal");
				TornevioPopup lpp = new TornevioPopup("ProductCard", (AbsoluteLayout)page.Content, "", Tools.ColorRenlevexFrame, true, true, false);
				RebuildProductCard(page, Tools.DicValueString(mdic, "ProductId"), lpp, analogs, fin);
				lpp.Show();
			});
		}

		/// <summary>
		/// Shared failure callback for every request in this class. It hides the indicator on the
		/// current page. When App.CheckAuthorize returns true it stops there; otherwise it shows
		/// the message through App.Message in an error dialog. With no current page, or a page
		/// without content, nothing happens.
		/// </summary>
		static async void Error(string message)
		{
			ContentPage page = (ContentPage)Tools.CurrentPage();
			if (page == null)
				return;
			if (page.Content == null)
				return;
			Tools.Waiting (page, false);
			if (await App.CheckAuthorize ((AbsoluteLayout)page.Content, page, null))
				return;
			Tools.MessageDialog(MessageDialogType.Error, "Ошибка", App.Message(message), "OK", "");
		}

		/// <summary>
		/// Lets the user pick a car through SelectCarCard, then asks TornevioLaximo to check the
		/// part number against that car's VIN. A null selection does nothing.
		/// </summary>
		static void CheckForVin(ContentPage pg, string partno)
		{
			// выбираем автомобиль
			SelectCarCard (pg, (Dictionary<string, object> d6) =>
			{
				if (d6 != null)
				{
					// делаем запрос для проверки принадлежит ли деталь к данному автомобилю
					TornevioLaximo llax = new TornevioLaximo (null);
					llax.CheckOEMForVin(partno, Tools.DicValueString(d6, "VIN"));
				}
			});
		}

		/// <summary>
		/// Clears the popup's scroll content and fills it again from gProductDic and gProductList
		/// for prodid. This makes it safe to call again on the same popup when a volume variant is
		/// picked.
		/// </summary>
		static void RebuildProductCard(ContentPage page, string prodid, TornevioPopup lpp, bool analogs, Action fin)
		{
			lpp.MainScroll.ChildClear(true);

			// Tracks whether anything has been placed under the description yet. It decides
			// whether the VIN button needs a leading space.
			bool firstpos = true;

			// образ изделия
			if (Tools.DicValueString (gProductDic, "ImageUri") != "")
			{
				// ImageUri holds a serialized list. Only its first entry is shown, at half width.
				List<string> lst = Utils.ListFromString (Tools.DicValueString (gProductDic, "ImageUri"));
				if (lst.Count > 0)
					lpp.MainScroll.ChildAddImage (Tools.CorrectUrl (lst [0], true), "1/2", TextAlignment.Center);
			}
			
			// заголовок, описание
			lpp.MainScroll.ChildAdd (new TornevioCell ("", new Dictionary<string, object> () {
				{"caption", Tools.DicValueString (gProductDic, "Name") },
				{"captionstyle", "BigBold" },
				{"detail", Tools.DicValueString (gProductDic, "Description") },
				{"rightmargin", 20 },
				{"backgroundcolor", Tools.ColorRenlevexFrame }
			}, false, null), 0);
			// если есть доп. параметры, то добавляем диалог что вот за инфа
			if (Tools.DicValueString (gProductDic, "Params") != "" && Tools.DicValueString (gProductDic, "Params") != "[]")
			{
				lpp.MainScroll.ChildAddSpace (10);
				lpp.MainScroll.ChildAdd (new TornevioButton (TornevioButtonType.DotPopup, "Доп. информация", Tools.Width - 20, (object o, EventArgs e) =>
				{
						TornevioPopup lpp1 = new TornevioPopup ("proddetail", (AbsoluteLayout)page.Content, "Дополнительная информация", Tools.ColorRenlevexFrame, true, true, false);
						List<Dictionary<string, object>> ld = Utils.DatasetFromString (Tools.DicValueString (gProductDic, "Params"));
						foreach (Dictionary< string, object> d in ld)
						{
							lpp1.MainScroll.ChildAdd (new TornevioCell ("", new Dictionary<string, object> () {
								{"caption", Tools.DicValueString (d, "Key") },
								{"right", Tools.DicValueString (d, "Value") },
								{"rightmargin", 20 },
								{"backgroundcolor", Tools.ColorRenlevexFrame },
								{"captioncolor", Tools.ColorRenlevexGrayText },
								{"height", 30 }
							}, false, null), 10);
						}
					lpp1.MainScroll.ChildAddSpace(20);
					lpp1.Show();
				}), 10);
				lpp.MainScroll.ChildAddSpace (10);
				firstpos = false;
			}
			// The VIN check is offered only for original parts that have a part number.
			if (Tools.DicValueBoolean (gProductDic, "IsOriginal") && Tools.DicValueString (gProductDic, "PartNumber") != "")
			{
				if (firstpos)
					lpp.MainScroll.ChildAddSpace (10);
				lpp.MainScroll.ChildAdd (new TornevioButton (TornevioButtonType.Gray, "Подходит ли к VIN?", Tools.Width - 20, (object o, EventArgs e) =>
				{
					// выбираем автомобиль
					CheckForVin(page, Tools.DicValueString (gProductDic, "PartNumber"));
				}), 10);
				lpp.MainScroll.ChildAddSpace (10);
			}
			if (Tools.DicValueString (gProductDic, "Volume") != "")
			{
				// Volume holds a serialized dataset of variants of the same product. Each variant
				// carries its own ProductId.
				List<Dictionary<string, object>> ld = Utils.DatasetFromString (Tools.DicValueString (gProductDic, "Volume"));
				if (ld.Count > 0)
				{
					TornevioMenu lm = null;
					lm = new TornevioMenu (null, (Dictionary<string, object> sd) =>
					{
						string s1 = Tools.DicValueString (sd, "ProductId");
						// Picking a variant reloads it with prices and no catalog id, then
						// rebuilds this same popup for the new id and realigns it.
						ReloadProduct (page, Tools.DicValueString(sd, "ProductId"), "", null, true, () =>
						{
							RebuildProductCard (page, s1, lpp, analogs, fin);
							lpp.Realigh ();
						});
					});
					lm.ActiveButtonType = TornevioButtonType.BlueSmall;
					// The loop runs from 1 so that pos is 1-based. For example, with three
					// variants pos is 1, 2 and 3, stored at indexes 0, 1 and 2. The variant whose
					// ProductId equals prodid gets type BlueSmall and becomes the active item.
					for (int i = 1; i <= ld.Count; i++) 
					{
						ld [i - 1] ["caption"] = Tools.DicValueString (ld [i - 1], "Volume");
						ld [i - 1] ["type"] = "";
						ld [i - 1] ["pos"] = i;
						if (Tools.DicValueString (ld [i - 1], "ProductId") == prodid)
							ld [i - 1] ["type"] = "BlueSmall";
						lm.AddItem (ld [i - 1]);
					}
					lpp.MainScroll.ChildAdd (lm, 0);
					// Scrolls the menu to the highlighted variant once all items are added.
					lm.MoveToActive (false);
				}
			}
			lpp.MainScroll.ChildAddSpace(20f);

			// цены
			bool HavePrice = false;
			bool HaveAnalogs = false;
			bool RadioPos = true;
			bool NoPrice = false;
			// For each price row of this product, entries with Type "2" only set HavePrice. Other
			// entries that have a BasketProductID become radio cells. The first such cell is
			// preselected, drawn in blue, and its id is stored with a count of 1.
			foreach (Dictionary<string, object> d1 in gProductList)
			{
				if (Tools.DicValueString(d1, "ProductID") != prodid)
				{
					HaveAnalogs = true;
					continue;
				}

				foreach (Dictionary<string, object> d in Utils.DatasetFromString(Tools.DicValueString(d1, "Price")))
				{
					if (Tools.DicValueString(d, "Type") == "2")
						HavePrice = true;
					else if (Tools.DicValueString(d, "BasketProductID") != "")
					{
						// Despite its name, NoPrice is true exactly when at least one price here
						// can be put in the basket. It turns on the counter and the basket button
						// below.
						NoPrice = true;

						string color = Tools.ColorRenlevexBlue;
						if (!RadioPos)
							color = Tools.ColorRenlevexText;
						Dictionary<string, object> d2 = new Dictionary<string, object>() {
							{"caption", Tools.DicValueString(d, "ExpectedDelivery") },
							{"captioncolor", Tools.ColorRenlevexText },
							{"right", Tools.DicValueString(d, "Price") },
							{"rightstyle", "BigBold" },
							{"rightcolor", color },
							{"radio", RadioPos },
							{"rightmargin", 20 },
							{"height", 40 },
							{"BasketProductID", Tools.DicValueString(d, "BasketProductID") },
							{"backgroundcolor", Tools.ColorRenlevexFrame },
							{"radiogroup", 1 }
						};
						TornevioCell lc = new TornevioCell(Utils.JsonFromObject(d2), d2, false, (s1, o, s2) =>
						{
							// ChildSelectRadio calls back with each cell's state. Selected cells
							// are drawn blue, the others plain. The tapped cell's BasketProductID
							// then becomes the one sent to the basket.
							lpp.MainScroll.ChildSelectRadio(o, (TornevioCell o1, bool b) =>
							{
								if (b)
									o1.Content["rightcolor"] = Tools.ColorRenlevexBlue;
								else
									o1.Content["rightcolor"] = Tools.ColorRenlevexText;
							});
							gDic["CardBasketProductID"] = Tools.DicValueString(((TornevioCell)o).Content, "BasketProductID");
						});
						lpp.MainScroll.ChildAdd(lc, 0);
						if (RadioPos)
						{
							gDic["CardBasketProductID"] = Tools.DicValueString(d, "BasketProductID");
							gDic["CardCount"] = 1;
						}
						// After the first basket price, every later cell starts unselected.
						RadioPos = false;
					}
				}
			}
			// The "Цены" heading appears if any of the three sections below will appear. Analogs
			// count only when the caller passed analogs as true.
			if ((HavePrice || (HaveAnalogs & analogs)) || NoPrice)
				lpp.MainScroll.ChildAddLabel("Цены", "Bold", Tools.ColorRenlevexText, TextAlignment.Start);
			if (HavePrice)
				lpp.MainScroll.ChildAdd(new TornevioCell("replace", new Dictionary<string, object>() {
					{"caption", "В других офисах"},
					{"rightbuttonbig", "Показать"},
					{"backgroundcolor", Tools.ColorRenlevexFrame },
					{"rightmargin", 40 }
				}, false, (s1, o, s2) =>
				{
					// Only the right button reacts. The card closes, fin runs, and a TornevioPrice
					// page opens for this product, filled from gDic values.
					if (s1 == "RIGHTBUTTON")
					{
						lpp.Close();
						if (fin != null)
							fin();
						TornevioPrice lp = new TornevioPrice(1, new Dictionary<string, object>() { 
							{"PartNumber", Tools.DicValueString (gDic,"PartNumber") }, 
							{"ProductId", Tools.DicValueString (gDic,"CardProductId") }, 
							{"SourceId", Tools.DicValueString (gDic,"SourceId") }, 
							{"LaxCat", Tools.DicValueString (gDic,"LaxCat") }
						});
						page.Navigation.PushAsync(lp);
					}
				}), 20);
			if (HaveAnalogs & analogs)
				lpp.MainScroll.ChildAdd(new TornevioCell("replace", new Dictionary<string, object>() {
					{"caption", "Предложения по заменителям"},
					{"rightbuttonbig", "Показать"},
					{"backgroundcolor", Tools.ColorRenlevexFrame },
					{"rightmargin", 40 }
				}, false, (s1, o, s2) =>
				{
					if (s1 == "RIGHTBUTTON")
					{
						lpp.Close();
						if (fin != null)
							fin();
						TornevioPrice lp = new TornevioPrice(1, new Dictionary<string, object>() { 
							{"PartNumber", Tools.DicValueString (gDic,"PartNumber") }, 
							{"ProductId", Tools.DicValueString (gDic,"CardProductId") }, 
							{"SourceId", Tools.DicValueString (gDic,"SourceId") }, 
							{"LaxCat", Tools.DicValueString (gDic,"LaxCat") }
						});
						page.Navigation.PushAsync(lp);
					}
				}), 20);

			lpp.MainScroll.ChildAddSpace(10f);
			// если есть цены в корзину - добавляем
			if (NoPrice)
			{
				lpp.MainScroll.ChildAddSeparator(20);
				lpp.MainScroll.ChildAddSpace(10f);
				// The Y position is saved and restored around the counter. This places the basket
				// button on the same row as the counter, offset to the right half of the width.
				int i = lpp.MainScroll.ChildY;
				lpp.MainScroll.ChildAdd(new TornevioCount(1,(int v) =>
				{
					// The counter goes from 1 to 1000 and starts at 1. Each change is stored as
					// CardCount for the basket request.
					gDic["CardCount"] = v;
				}, 1, 1000, 0), 20);
				lpp.MainScroll.ChildY = i;
				lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "В корзину", Tools.Width / 2 - 40, (object o, EventArgs e) =>
				{
					// добавить в корзину
					Tools.Waiting(gPage, true);

					string st = Utils.JsonFromObject(new Dictionary<string, object>() {
						{"BasketProductId", Tools.DicValueString (gDic,"CardBasketProductID") }, 
						{"Count", Tools.DicValueString (gDic,"CardCount") }
					});
					string url = Tools.urlroot2 + "Basket/AddPrice";

					// Posts the selected basket price and count. On success the indicator on gPage
					// is hidden and fin runs.
					Utils.PostUrlContent(url, (string st1) =>
					{
						Tools.Waiting(gPage, false);
						fin();
					}, Error, st, App.Maintoken);
					// The popup closes right after the request is sent, without waiting for its
					// result.
					lpp.Close();
				}), Tools.Width / 2 + 20);
			}
			lpp.MainScroll.ChildAddSpace(10f);
		}
		#endregion

		#region OfficeCard

		/// <summary>
		/// Loads the office by the "Id" of mdic and opens its card. fin, when given, is attached to
		/// the confirm button labelled btnname. showonmap controls the map button.
		/// </summary>
		public static void OfficeCard(ContentPage page, Dictionary<string, object> mdic, Action fin = null, bool showonmap = true, string btnname = "Сделать офис основным")
		{
			if (Tools.TornevioPopupCheck((AbsoluteLayout)page.Content, "OfficeCard"))
				return;

			gPage = page;
			Tools.Waiting(page, true);
			string url = Tools.urlroot2 + "Office/" + Tools.DicValueString(mdic, "Id");
			Utils.GetUrlContent(url, (string stp) =>
			{
				Tools.Waiting(page, false);
				// The server response replaces gDic entirely, so any product card keys stored
				// there are lost.
				gDic = Utils.DictFromString(stp);
				TornevioPopup lpp = new TornevioPopup("OfficeCard", (AbsoluteLayout)page.Content, "", Tools.ColorRenlevexFrame, true, true, false);
				RebuildOfficeCard(lpp, fin, showonmap, btnname);
				lpp.Show();
			}, Error, App.Maintoken);
		}

		/// <summary>
		/// Copies the first item of gOfficeDic's "Items" whose Id equals officeid into a new gDic.
		/// With no match, gDic stays as it was.
		/// </summary>
		static void SelectOffice(string officeid)
		{
			foreach (Dictionary<string, object> d in Utils.DatasetFromString(Tools.DicValueString(gOfficeDic, "Items")))
			{
				if (Tools.DicValueString(d, "Id") == officeid)
				{
					gDic = new Dictionary<string, object>(d);
					break;
				}
			}
		}

		/// <summary>
		/// Opens the phone app or the messenger named by mode. Before the URI is built, the number
		/// is passed through Utils.JustSignes with the set of plus and digits. An exception thrown
		/// while launching shows an error message for that mode. Any other mode does nothing.
		/// </summary>
		static void OpenMessanger(string mode, string tel)
		{
			tel = Utils.JustSignes(tel, "+0123456789");
			try
			{
				if (mode == "Tel")
					Xamarin.Essentials.Launcher.TryOpenAsync("tel:" + tel);
				if (mode == "WhatsApp")
					Xamarin.Essentials.Launcher.TryOpenAsync("whatsapp://send?phone=" + tel);
				if (mode == "Viber")
					Xamarin.Essentials.Launcher.TryOpenAsync("viber://chat/?number=" + tel);
				if (mode == "Telegram")
					Xamarin.Essentials.Launcher.TryOpenAsync("tg://resolve?phone=" + tel);
			}
			catch
			{
				if (mode == "Tel")
					Error("Не удалось открыть программу для совершения звонка.");
				if (mode == "WhatsApp")
					Error("Не удалось открыть программу WhatsApp.");
				if (mode == "Viber")
					Error("Не удалось открыть программу Viber.");
				if (mode == "Telegram")
					Error("Не удалось открыть программу Telegram.");
			}
		}

		/// <summary>
		/// Fills the office card from gDic: name as the caption, then address, hours, phones and
		/// remarks, with the map and confirm buttons added when they apply.
		/// </summary>
		static void RebuildOfficeCard(TornevioPopup lpp, Action fin, bool showonmap, string btnname)
		{
			lpp.SetCaption(Tools.DicValueString(gDic, "OfficeName"));

			// адрес
			lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object>() {
				{"caption", Tools.DicValueString(gDic, "Address") },
				{"captioncolor", Tools.ColorRenlevexText },
				{"detail", Tools.DicValueString(gDic, "CityName") },
				{"detailcolor", Tools.ColorRenlevexGrayText },
			 	{"rightmargin", 20 },
				{"backgroundcolor", Tools.ColorRenlevexFrame }
			}, false, null), 10);

			// время работы
			lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object>() {
				{"caption", Tools.DicValueString(gDic, "WorkTime") },
				{"captioncolor", Tools.ColorRenlevexText },
				{"image", Tools.ColorRenlevexScheme+ "renlevex_time.png"},
				{"rightmargin", 20 },
				{"backgroundcolor", Tools.ColorRenlevexFrame }
			}, false, null), 10);

			// телефоны
			List<Dictionary<string, object>> ltels=Utils.DatasetFromString(Tools.DicValueString(gDic, "Phones"));
			if (ltels.Count > 0)
			{
				int i=0;
				string scheme=Tools.ColorRenlevexScheme+ "renlevex_dial.png";
				// Only the first phone row carries the dial icon. The later rows have no icon and
				// are indented by 35 in both the cell margin and the placement.
				foreach (Dictionary<string, object> d in ltels)
				{
					i++;
					int margin = 0;
					if (i > 1)
					{
						scheme = "";
						margin = 35;
					}
					// MessengerFlags is a bit set: 1 means Telegram, 2 Viber, 4 WhatsApp. For
					// example, 5 gives the detail text "Telegram, WhatsApp".
					int mf=Tools.ToInt(Tools.DicValueString(d, "MessengerFlags"));
					string s1="";
					if ((mf & 1) != 0)
						s1 = "Telegram";
					if ((mf & 2) != 0)
					{
						if (s1 != "")
							s1 += ", ";
						s1 += "Viber";
					}
					if ((mf & 4) != 0)
					{
						if (s1 != "")
							s1 += ", ";
						s1 += "WhatsApp";
					}
					bool nas = false;
					lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object>() {
						{"caption", Tools.DicValueString(d, "Phone") },
						{"detail", s1 },
						{"captioncolor", Tools.ColorRenlevexText },
						{"image", scheme },
						{"rightmargin", 20+margin },
						{"backgroundcolor", Tools.ColorRenlevexFrame },
						{"nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png"}
					}, true, (s, o, s3) =>
					{
						if (s != "CLICK")
							return;
						Dictionary<string, object> dc = d;
						string s2 = Tools.DicValueString(dc, "Phone");
						// With a single phone, a tap dials it straight away. Otherwise a popup
						// offers a call and one button for each messenger in that phone's flags.
						if (ltels.Count == 1)
						{
							// если телефон только один - сразу его открыть без диалога
							OpenMessanger("Tel", s2);
							return;
						}

						TornevioPopup lpp1 = new TornevioPopup("popupmsg", lpp.Parent, s2, Tools.ColorRenlevexFrame, true, true, false);
						lpp1.SetCaption(s2);
						int mf1=Tools.ToInt(Tools.DicValueString(dc, "MessengerFlags"));
						lpp1.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue,"Позвонить",Tools.Width-20, (object o4, EventArgs e4) =>
						{
							// Each action closes both the phone popup and the office card before
							// it launches the app.
							lpp1.Close();
							lpp.Close();
							OpenMessanger("Tel", s2);
						}), 10);
						lpp1.MainScroll.ChildAddSpace(10);
						if ((mf1 & 1) != 0)
						{
							lpp1.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue,"Telegram",Tools.Width-20, (object o4, EventArgs e4) =>
							{
								lpp1.Close();
								lpp.Close();
								OpenMessanger("Telegram", s2);
							}), 10);					
							lpp1.MainScroll.ChildAddSpace(10);
						}
						if ((mf1 & 2) != 0)
						{
							lpp1.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue,"Viber",Tools.Width-20, (object o4, EventArgs e4) =>
							{
								lpp1.Close();
								lpp.Close();
								OpenMessanger("Viber", s2);
							}), 10);					
							lpp1.MainScroll.ChildAddSpace(10);
						}
						if ((mf1 & 4) != 0)
						{
							lpp1.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue,"WhatsApp",Tools.Width-20, (object o4, EventArgs e4) =>
							{
								lpp1.Close();
								lpp.Close();
								OpenMessanger("WhatsApp", s2);
							}), 10);					
							lpp1.MainScroll.ChildAddSpace(10);
						}
						lpp1.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Gray,"Отмена",Tools.Width-20, (object o4, EventArgs e4) =>
						{
							lpp1.Close();
						}), 10);					
						lpp1.MainScroll.ChildAddSpace(10);
						lpp1.Show();
					}), 10 + margin);
				}
			}

			// комментарий
			if (Tools.DicValueString(gDic, "Remarks") != "")
			{
				lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object>() {
					{"caption", Tools.DicValueString(gDic, "Remarks") },
					{"captioncolor", Tools.ColorRenlevexText },
					{"rightmargin", 20 },
					{"backgroundcolor", Tools.ColorRenlevexFrame }
				}, false, null), 10);
			}

			lpp.MainScroll.ChildAddSpace(20);
			// The map button needs a non-empty Latitude. Longitude is read without any check.
			if (showonmap && Tools.DicValueString(gDic, "Latitude") != "")
			{
				lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "Показать на карте", Tools.Width - 20, (object o1, EventArgs e1) =>
				{
					MapCard(1, gPage, Tools.DicValueString(gDic, "OfficeName"), Tools.ToDouble(Tools.DicValueString(gDic, "Latitude")), Tools.ToDouble(Tools.DicValueString(gDic, "Longitude")));
				}, Tools.ColorRenlevexScheme + "renlevex_mappoint.png"), 10);
				lpp.MainScroll.ChildAddSpace(20);
			}
			if (fin != null)
			{
				// fin runs before the card closes.
				lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, btnname, Tools.Width - 20, (object o1, EventArgs e1) =>
				{
					fin();
					lpp.Close();
				}), 10);
				lpp.MainScroll.ChildAddSpace(20);
			}
		}

		#endregion

		#region Point Card

		/// <summary>
		/// Opens a point card from the caller's dictionary without any request. gDic gets a copy,
		/// so later changes to mdic do not reach the card. When a popup named "PointCard" is
		/// already reported, the call does nothing.
		/// </summary>
		public static void PointCard(ContentPage page, Dictionary<string, object> mdic, Action fin = null, bool showonmap = true)
		{
			if (Tools.TornevioPopupCheck((AbsoluteLayout)page.Content, "PointCard"))
				return;

			gPage = page;

			gDic = new Dictionary<string, object>(mdic);

			TornevioPopup lpp = new TornevioPopup("PointCard", (AbsoluteLayout)page.Content, "", Tools.ColorRenlevexFrame, true, true, false);
			RebuildPointCard(lpp, fin, showonmap);
			lpp.Show();
		}

		/// <summary>
		/// Follows the office card layout, but reads PointName and WorkTimeString and shows no
		/// phones or remarks. Its confirm button has the fixed label "Выбрать этот пункт".
		/// </summary>
		static void RebuildPointCard(TornevioPopup lpp, Action fin, bool showonmap)
		{
			lpp.SetCaption(Tools.DicValueString(gDic, "PointName"));

			// адрес
			lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object>() {
				{"caption", Tools.DicValueString(gDic, "Address") },
				{"captioncolor", Tools.ColorRenlevexText },
				{"detail", Tools.DicValueString(gDic, "CityName") },
				{"detailcolor", Tools.ColorRenlevexGrayText },
			 	{"rightmargin", 20 },
				{"backgroundcolor", Tools.ColorRenlevexFrame }
			}, false, null), 10);

			// время работы
			lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object>() {
				{"caption", Tools.DicValueString(gDic, "WorkTimeString") },
				{"captioncolor", Tools.ColorRenlevexText },
				{"image", Tools.ColorRenlevexScheme+ "renlevex_time.png"},
				{"rightmargin", 20 },
				{"backgroundcolor", Tools.ColorRenlevexFrame }
			}, false, null), 10);

			lpp.MainScroll.ChildAddSpace(20);
			if (showonmap && Tools.DicValueString(gDic, "Latitude") != "")
			{
				lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "Показать на карте", Tools.Width - 20, (object o1, EventArgs e1) =>
				{
					MapCard(1, gPage, Tools.DicValueString(gDic, "PointName"), Tools.ToDouble(Tools.DicValueString(gDic, "Latitude")), Tools.ToDouble(Tools.DicValueString(gDic, "Longitude")));
				}, Tools.ColorRenlevexScheme + "renlevex_mappoint.png"), 10);
				lpp.MainScroll.ChildAddSpace(20);
			}
			if (fin != null)
			{
				lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Выбрать этот пункт", Tools.Width - 20, (object o1, EventArgs e1) =>
				{
					fin();
					lpp.Close();
				}), 10);
				lpp.MainScroll.ChildAddSpace(20);
			}
		}

		#endregion


	}
}
