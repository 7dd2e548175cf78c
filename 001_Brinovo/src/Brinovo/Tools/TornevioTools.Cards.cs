/*
 * Provides TornevioTools popup cards for garage cars, offices and pickup points, and purchases for
 * the expense journal. Each card returns early when TornevioPopupCheck reports its popup name on
 * the page. Most cards fetch data through Utils.GetUrlContent with App.Maintoken while a waiting
 * indicator shows, then fill a TornevioPopup with cells, edits and buttons. The popup is closed
 * before the chosen value goes to the caller's callback. UpdateDistance labels point lists with
 * their distance from Tools.gLatitude/gLongitude and reorders them. The VIN and new-car flows
 * share the static gDic through NewCarPopupScope, and each flow resets it when it starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Common;

namespace Brinovo
{
	internal partial class TornevioTools
	{
		#region Distance

		// расстояние от текущего положения до каждой точки (поле distance), точки - от ближней к дальней
		public static void UpdateDistance(ref List<Dictionary<string, object>> li)
		{
			// Without a known position, no distance is set and the list order is left unchanged.
			if (string.IsNullOrEmpty(Tools.gLatitude) || string.IsNullOrEmpty(Tools.gLongitude))
				return;
			foreach (Dictionary<string, object> d in li)
			{
				// Points without a Latitude get no distance field. The stored distance is text
				// ending in " км".
				if (Tools.DicValueString(d, "Latitude") != "")
					d["distance"] = Map.Distance(Tools.gLatitude, Tools.gLongitude, Tools.DicValueString(d, "Latitude"), Tools.DicValueString(d, "Longitude")) + " км";
			}
			// OrderBy builds a new list, so the ref parameter replaces the caller's variable.
			// Points without a distance sort last via double.MaxValue, and the stable sort keeps
			// their relative order.
			li = li.OrderBy(d => Tools.DicValueString(d, "distance") == "" ? double.MaxValue : Tools.ToDouble(Tools.DicValueString(d, "distance"))).ToList();
		}

		#endregion

		#region Car Cards

		// характеристики автомобиля из гаража
		public static void CarCard(Dictionary<string, object> car, Action fin, ContentPage page)
		{
			// The waiting indicator is turned off inside the success callback, before the popup is
			// built.
			Tools.Waiting(page, true);
			Utils.GetUrlContent(Tools.urlroot2 + "Car/Fields/" + Tools.DicValueString(car, "CarId"), (string st) =>
			{
				Tools.Waiting(page, false);
				TornevioPopup lpp = new TornevioPopup("CarDetail", (AbsoluteLayout)page.Content, Tools.DicValueString(car, "Title"), Tools.ColorRenlevexFrame, true, true, false);
				// Each item from the response's Items field becomes one row, with its id as the
				// caption and its name on the right.
				foreach (Dictionary<string, object> d in Utils.DatasetFromKeyString(Tools.DicValueString(Utils.DictFromString(st), "Items")))
				{
					lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object>() {
						{"caption", Tools.DicValueString(d, "id") },
						{"captioncolor", Tools.ColorRenlevexGrayText },
						{"right", Tools.DicValueString(d, "name") },
						{"rightcolor", Tools.ColorRenlevexText },
						{"height", 30 },
						{"rightmargin", 20 },
						{"backgroundcolor", Tools.ColorRenlevexFrame }
					}, false, null), 10);
				}
				lpp.MainScroll.ChildAddSpace(20);
				lpp.Show();
			}, Error, App.Maintoken);
		}

		// выбор автомобиля из гаража; clear - пункт "Не выбран" (в ac приходит null), askvin - ввод VIN вручную (MODE = ARMINPUT)
		public static void SelectCarCard(ContentPage page, Action<Dictionary<string, object>> ac, bool clear = false, bool askvin = false)
		{
			if (Tools.TornevioPopupCheck((AbsoluteLayout)page.Content, "SelectCar"))
				return;
			// ReloadCars refreshes App.CarList before the list is drawn, so the popup shows the
			// current garage.
			ReloadCars(() =>
			{
				TornevioPopup lpp = new TornevioPopup("SelectCar", (AbsoluteLayout)page.Content, "Выбор автомобиля", Tools.ColorRenlevexFrame, true, true, false);
				foreach (Dictionary<string, object> d in App.CarList)
				{
					// Each cell captures its own car dictionary, and a tap closes the popup and
					// hands that same dictionary object to ac.
					lpp.MainScroll.ChildAdd(new TornevioCell(Utils.JsonFromObject(d, false), new Dictionary<string, object>() {
						{"caption", Tools.DicValueString(d, "Title") },
						{"captionstyle", "Bold" },
						{"detail", Tools.DicValueString(d, "Vin") },
						{"detailcolor", Tools.ColorRenlevexGrayText },
						{"image", Tools.CorrectUrl(Tools.DicValueString(d, "ImageLargeUri"), true) },
						{"imagebig", true },
						{"rightmargin", 20 },
						{"backgroundcolor", Tools.ColorRenlevexFrame }
					}, true, (s1, o1, s2) =>
					{
						lpp.Close();
						ac(d);
					}), 10);
				}
				lpp.MainScroll.ChildAddSpace(10);
				// Choosing "Не выбран" passes null, so callers that set clear must handle a null
				// car.
				if (clear)
				{
					lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "Не выбран", Tools.Width - 20, (o, e) =>
					{
						lpp.Close();
						ac(null);
					}), 10);
					lpp.MainScroll.ChildAddSpace(10);
				}
				if (askvin)
				{
					lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.DotPopup, "Ввести VIN вручную", Tools.Width - 20, (o, e) =>
					{
						lpp.Close();
						// A manual VIN yields a dictionary with only MODE and Vin, not a full
						// garage car record.
						InputVinPopup(page, (vin) => ac(new Dictionary<string, object>() { { "MODE", "ARMINPUT" }, { "Vin", vin } }));
					}), 10);
				}
				lpp.MainScroll.ChildAddSpace(20);
				lpp.Show();
			}, Error, false);
		}

		// ввод VIN вручную (латинские буквы и цифры, от 5 знаков)
		public static void InputVinPopup(ContentPage page, Action<string> fin)
		{
			if (Tools.TornevioPopupCheck((AbsoluteLayout)page.Content, "InputVin"))
				return;
			// gDic is a shared static, so clearing it makes OnSearchVin read only the VIN entered
			// in this popup.
			gDic = new Dictionary<string, object>();
			// Setting vin on the scope sends OnSearchVin down its VIN-only branch instead of the
			// server lookup.
			NewCarPopupScope q = new NewCarPopupScope { parent = page, vin = fin };
			q.exp = new TornevioPopup("InputVin", (AbsoluteLayout)page.Content, "VIN автомобиля", Tools.ColorRenlevexFrame, true, true, false);
			TornevioEdit e = new TornevioEdit(TornevioEditType.Edit, "Vin №", "", Tools.Width - 40, q.OnVinExecute, true, "Найти");
			// The search button starts in the disabled style.
			e.RightButton.SetType(TornevioButtonType.DisabledSmall);
			q.exp.MainScroll.ChildAddSpace(10);
			q.exp.MainScroll.ChildAdd(e, 20);
			q.exp.MainScroll.ChildAddSpace(20);
			q.exp.Show();
		}

		// новый автомобиль: поиск по VIN, затем выбор года, марки, модели... (Car/Create2)
		private static void NewCarCard2(ContentPage parent, Action<Dictionary<string, object>> ac)
		{
			if (Tools.TornevioPopupCheck((AbsoluteLayout)parent.Content, "NewCar"))
				return;
			// gDic is cleared for a fresh new-car flow. The car type list is loaded from the
			// CarType field before NewCarUpdate2 builds the popup contents.
			gDic = new Dictionary<string, object>();
			Tools.Waiting(parent, true);
			Utils.GetUrlContent(Tools.urlroot2 + "Car/Create", (string st) =>
			{
				Tools.Waiting(parent, false);
				gNewCarTypeList = Utils.DatasetFromString(Tools.DicValueString(Utils.DictFromString(st), "CarType"));
				TornevioPopup exp = new TornevioPopup("NewCar", (AbsoluteLayout)parent.Content, "Новый автомобиль", Tools.ColorRenlevexFrame, true, true, false);
				NewCarUpdate2(parent, exp, ac);
				exp.Show();
			}, Error, App.Maintoken);
		}

		private sealed partial class NewCarPopupScope
		{
			internal ContentPage parent;
			internal TornevioPopup exp;
			internal Action<Dictionary<string, object>> ac;
			internal Action<string> vin;
			internal Action<string> onSendDone;
			internal Action<Dictionary<string, object>> onYearLoaded, onProducerLoaded, onModelLoaded, onModelTypeLoaded, onEngineLoaded, onApplyLoaded;

			/// <summary>
			/// This forwards to the static field, so the scope always sees the current dictionary,
			/// even after a reset.
			/// </summary>
			internal Dictionary<string, object> gDic
			{
				get { return TornevioTools.gDic; }
			}

			internal void OnSearchVin()
			{
				// In VIN-only mode the popup closes and NewCarVin is returned without any server
				// call.
				if (vin != null)
				{
					exp.Close();
					vin(Tools.DicValueString(gDic, "NewCarVin"));
					return;
				}
				// When the result is null the car was not identified, so the regime switches to
				// TRACE and a warning is shown. The popup is rebuilt and realigned either way, and
				// it closes only when the result reports IsSuccess.
				NewCarLoadData2(parent, NewCarRequest(), (d) =>
				{
					if (d == null)
					{
						// автомобиль не определен: данные вводятся вручную и уходят на обработку
						gDic["NewCarRegim"] = "TRACE";
						Tools.MessageDialog(MessageDialogType.Warning, "Новый автомобиль", NewCarCheckVinMessage(Tools.DicValueString(gDic, "NewCarVin")), "OK", "", null);
					}
					NewCarUpdate2(parent, exp, ac);
					exp.Realigh();
					if (Tools.DicValueBoolean(d, "IsSuccess"))
					{
						exp.Close();
						ac(d);
					}
				});
			}
		}

		#endregion

		#region Offices and Points

		// выбор на карте или из списка (от ближнего к дальнему): 1 - основной офис, 2 - пункт выдачи, 3 - офис при регистрации,
		// 4 - точка из param["Points"] (журнал расходов; нажатие на карту - новая точка с latitude/longitude). В fin - Id и Caption выбранного
		public static void ChangeOfficeCard(int flag, ContentPage page, Dictionary<string, object> current, Action<Dictionary<string, object>> fin, Dictionary<string, object> param = null)
		{
			if (Tools.TornevioPopupCheck((AbsoluteLayout)page.Content, "ChangeOfficeCard"))
				return;
			// Flag 4 uses the caller's points directly, with no request and no waiting indicator.
			if (flag == 4)
			{
				ChangeOfficeList(flag, page, current, Tools.DicValueString(param, "caption"), (List<Dictionary<string, object>>)Tools.DicValue(param, "Points"), fin);
				return;
			}
			Tools.Waiting(page, true);
			// Flag 2 gets a bare list from Delivery/Points. Flags 1 and 3 both request Office,
			// whose list sits under Items.
			Utils.GetUrlContent(Tools.urlroot2 + (flag == 2 ? "Delivery/Points" : "Office"), (string st) =>
			{
				Tools.Waiting(page, false);
				if (flag == 2)
					ChangeOfficeList(flag, page, current, "Пункт выдачи", Utils.DatasetFromString(st), fin);
				else
					ChangeOfficeList(flag, page, current, "Офис", Utils.DatasetFromString(Tools.DicValueString(Utils.DictFromString(st), "Items")), fin);
			}, Error, App.Maintoken);
		}

		static void ChangeOfficeList(int flag, ContentPage page, Dictionary<string, object> current, string caption, List<Dictionary<string, object>> li, Action<Dictionary<string, object>> fin)
		{
			// The current selection is matched by PointId for pickup points and by Id otherwise.
			string currentid = Tools.DicValueString(current, flag == 2 ? "PointId" : "Id");
			foreach (Dictionary<string, object> d in li)
			{
				// Points lacking an Id take their PointId, so highlighting, pins and selection can
				// all compare Id. Caption joins OfficeName, PointName and Name, so it shows
				// whichever name fields the source fills.
				if (Tools.DicValueString(d, "Id") == "")
					d["Id"] = Tools.DicValueString(d, "PointId");
				d["Caption"] = Tools.DicValueString(d, "OfficeName") + Tools.DicValueString(d, "PointName") + Tools.DicValueString(d, "Name");
			}
			// The point dictionaries are changed in place, gaining Id, Caption and distance. For
			// flag 4 these are the caller's own objects from param.
			UpdateDistance(ref li);

			TornevioPopup lpp = new TornevioPopup("ChangeOfficeCard", (AbsoluteLayout)page.Content, caption, Tools.ColorRenlevexFrame, true, true, false);
			// List cells and map taps share this handler, so both close the popup the same way.
			Action<Dictionary<string, object>> select = (d) =>
			{
				lpp.Close();
				fin(d);
			};
			foreach (Dictionary<string, object> d in li)
			{
				lpp.MainScroll.ChildAdd(new TornevioCell("", new Dictionary<string, object>() {
					{"caption", Tools.DicValueString(d, "Caption") },
					{"captionstyle", "Bold" },
					{"captioncolor", Tools.DicValueString(d, "Id") == currentid ? Tools.ColorRenlevexBlue : Tools.ColorRenlevexText },
					{"detail", Tools.DicValueString(d, "Address") },
					{"detailcolor", Tools.ColorRenlevexGrayText },
					{"detail2", Tools.DicValueString(d, "distance") },
					{"detailcolor2", Tools.ColorRenlevexGrayText },
					{"nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" },
					{"rightmargin", 40 },
					{"backgroundcolor", Tools.ColorRenlevexFrame }
				}, true, (s1, o1, s2) => select(d)), 10);
			}
			lpp.MainScroll.ChildAddSpace(20);

			// The map is created only the first time "Карта" is chosen, and later switches just
			// toggle visibility. The list starts active.
			TornevioMap map = null;
			List<Dictionary<string, object>> menu = new List<Dictionary<string, object>>();
			menu.Add(new Dictionary<string, object> { { "caption", "Карта" } });
			menu.Add(new Dictionary<string, object> { { "caption", "Список" }, { "type", "MenuActive" } });
			lpp.SetTopMenu(new TornevioMenu(menu, (Dictionary<string, object> m) =>
			{
				bool onmap = Tools.DicValueString(m, "caption") == "Карта";
				lpp.MainScroll.IsVisible = !onmap;
				if (onmap && map == null)
				{
					map = new TornevioMap(page, (Dictionary<string, object> d2) =>
					{
						// Pins are added only once the map reports MAPREADY. The current point
						// gets pin type 1 and the others type 2.
						if (Tools.DicValueString(d2, "action") == "MAPREADY")
						{
							foreach (Dictionary<string, object> d in li)
								if (Tools.DicValueString(d, "Latitude") != "")
									map.PinAdd(Tools.DicValueString(d, "Id") == currentid ? 1 : 2, Tools.DicValueDouble(d, "Latitude"), Tools.DicValueDouble(d, "Longitude"), Tools.DicValueString(d, "Caption"), d);
							return;
						}
						// For flags other than 4, a map event without an Id is ignored.
						if (Tools.DicValueString(d2, "Id") != "" || flag == 4)
							select(d2);
					}, Tools.ToDouble(Tools.gLatitude), Tools.ToDouble(Tools.gLongitude));
					lpp.Body.Children.Add(map);
					// The map takes MainScroll's bounds, so it fills the list's area while the
					// list is hidden.
					AbsoluteLayout.SetLayoutBounds(map, lpp.MainScroll.Bounds);
					map.Resize(lpp.MainScroll.Bounds.Width, lpp.MainScroll.Bounds.Height);
				}
				if (map != null)
					map.IsVisible = onmap;
			}));
			lpp.Show();
		}

		// точка журнала расходов (АЗС, СТО, парковка) - карточка как у пункта выдачи
		public static void AutoPointCard(ContentPage page, Dictionary<string, object> point, Action fin = null, bool showonmap = true)
		{
			// The point is copied into a case-insensitive dictionary, so the caller's point stays
			// unchanged. Name is mirrored into PointName for PointCard.
			Dictionary<string, object> d = new Dictionary<string, object>(point, StringComparer.CurrentCultureIgnoreCase);
			d["PointName"] = Tools.DicValueString(point, "Name");
			PointCard(page, d, fin, showonmap);
		}

		#endregion

		#region Partno Card

		// покупка для журнала расходов: артикул, бренд, описание, количество, цена (Sum = цена * количество)
		public static void NewPartnoCard(ContentPage page, Action<Dictionary<string, object>> fin)
		{
			AbsoluteLayout main = (AbsoluteLayout)page.Content;
			if (Tools.TornevioPopupCheck(main, "NewPartno"))
				return;
			// Count starts at 1 to match the counter's initial "1". Price stays text until Sum is
			// computed.
			Dictionary<string, object> d = new Dictionary<string, object>() { { "PartNumber", "" }, { "CatalogName", "" }, { "ProductId", "" }, { "Description", "" }, { "Comments", "" }, { "Count", 1 }, { "Price", "" } };
			List<Dictionary<string, object>> brands = new List<Dictionary<string, object>>();
			TornevioPopup lpp = new TornevioPopup("NewPartno", main, "Покупка", Tools.ColorRenlevexFrame, true, true, false);
			TornevioEdit eBrand = null, eDescr = null;
			// eBrand and eDescr are assigned below, before any lookup or dropdown can invoke this
			// handler.
			Action<Dictionary<string, object>> brand = (v) =>
			{
				d["CatalogName"] = Tools.DicValueString(v, "Name");
				d["ProductId"] = Tools.DicValueString(v, "ProductId");
				d["Description"] = Tools.DicValueString(v, "Description");
				eBrand.SetValue(1, Tools.DicValueString(v, "Name"));
				eDescr.SetValue(1, Tools.DicValueString(v, "Description"));
			};
			lpp.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Edit, "артикул", "", Tools.Width - 40, (i, a, e) =>
			{
				// Any action other than the button stores the typed article. The button starts the
				// catalog lookup, and an empty article does nothing.
				if (a != "Button")
				{
					d["PartNumber"] = e.GetValue(1);
					return;
				}
				if (Tools.DicValueString(d, "PartNumber") == "")
					return;
				Utils.GetUrlContent(Tools.urlroot2 + "Price/Catalogs/" + Utils.EncodeUrl(Tools.DicValueString(d, "PartNumber")), (string st) =>
				{
					// The first catalog found is applied automatically. An empty result leaves the
					// earlier brand fields as they were.
					brands = Utils.DatasetFromString(st);
					if (brands.Count > 0)
						brand(brands[0]);
				}, Error, App.Maintoken);
			}, true, "Найти"), 20);
			eBrand = new TornevioEdit(TornevioEditType.Combo, "бренд", "", Tools.Width - 40, (i, a, e) =>
			{
				// The brand dropdown opens only when a lookup has returned catalogs.
				if (a == "Focused" && brands.Count > 0)
					lpp.DropListShow(e, brands, "Id", "Name", Tools.DicValueString(d, "CatalogName"), brand);
			});
			eBrand.ParentTornevioPopup = lpp;
			lpp.MainScroll.ChildAdd(eBrand, 20);
			eDescr = new TornevioEdit(TornevioEditType.Edit, "описание", "", Tools.Width - 40, (i, a, e) => { d["Description"] = e.GetValue(1); });
			lpp.MainScroll.ChildAdd(eDescr, 20);
			lpp.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Counter, "количество", "1", Tools.Width - 40, (i, a, e) => { d["Count"] = e.GetValue(1); }), 20);
			TornevioEdit ePrice = new TornevioEdit(TornevioEditType.Edit, "цена", "", Tools.Width - 40, (i, a, e) => { d["Price"] = e.GetValue(1); });
			ePrice.SetEditMask(TornevioEditMask.Number);
			lpp.MainScroll.ChildAdd(ePrice, 20);
			lpp.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Edit, "комментарий", "", Tools.Width - 40, (i, a, e) => { d["Comments"] = e.GetValue(1); }), 20);
			lpp.MainScroll.ChildAddSpace(20);
			lpp.MainScroll.ChildAdd(new TornevioButton(TornevioButtonType.Blue, "Добавить", Tools.Width - 40, (o, e) =>
			{
				// Only the article is required, and the other fields may stay empty.
				if (Tools.DicValueString(d, "PartNumber") == "")
				{
					Error("Вы не указали артикул");
					return;
				}
				// Sum is price times count, so "250.5" with count 2 gives 501.
				d["Sum"] = Tools.ToDouble(Tools.DicValueString(d, "Price")) * Tools.ToInt(Tools.DicValueString(d, "Count"));
				lpp.Close();
				fin(d);
			}), 20);
			lpp.MainScroll.ChildAddSpace(20);
			lpp.Show();
		}

		#endregion
	}
}
