/*
 * Drives a new-car entry form shown in a popup and its round trips to the server's Car/Create2
 * endpoint, keeping all shared state in gDic under "NewCar..." keys. NewCarUpdate2 rebuilds the
 * form from gDic, either as free-entry inputs when NewCarRegim is "TRACE" or as a cascade of
 * catalog combos followed by server-described fields. Each edit writes back to gDic, and many
 * selections redraw the form by calling NewCarUpdate2 again. NewCarRequest turns gDic into an
 * Info/Items request body, and NewCarLoadData2 posts it, merges the reply's lists and field
 * descriptions back into gDic, may auto-pick single choices and re-post, and finally hands the
 * reply to a callback. EditListPopup and AskDialog are small popups for editing a list of strings
 * and asking for one value.
 */
using System;
using System.Collections.Generic;
using Common;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Net.Http;

namespace Brinovo
{
	internal partial class TornevioTools
	{
		/// <summary>
		/// Posts dat as JSON to Car/Create2 with the app token and, on success, refreshes the
		/// NewCar lists and fields in gDic from the reply. It ends by calling ac with the reply,
		/// calling ac(null) on HTTP 400, passing other failures to Error, or calling itself with a
		/// fresh NewCarRequest. A chain of posts therefore reaches ac at most once, possibly after
		/// several requests.
		/// </summary>
		private static void NewCarLoadData2
		(
			ContentPage parent,
			Dictionary<string, object> dat,
			Action<Dictionary<string, object>> ac
		)
		{
			Tools.Waiting(parent, true);
			String athJson = Utils.JsonFromObject(dat, false);
			// The field list is read before posting so the values the user already entered can be
			// copied onto the field descriptions the server returns.
			List<Dictionary<string, object>> oldfields = Utils.DatasetFromString(Tools.DicValueString(gDic, "NewCarFields"));
			PlatformApp.OutputDebugString("ASK:" + athJson);
			Utils.PostUrlContent
			(
				Tools.urlroot2 + "Car/Create2",
				(st) =>
				{
					Tools.Waiting(parent, false);
					PlatformApp.OutputDebugString("ANSWER:" + st);
					var d = Utils.DictFromString(st);
					// The Locked lists are stored as raw strings; the auto-pick steps below parse
					// them again with DatasetFromString.
					gDic["NewCarProducers"] = Tools.DicValueString(d, "LockedProducers");
					gDic["NewCarModels"] = Tools.DicValueString(d, "LockedModels");
					gDic["NewCarModelTypes"] = Tools.DicValueString(d, "LockedModelTypes");
					gDic["NewCarEngines"] = Tools.DicValueString(d, "LockedEngines");
					var nfields = Utils.DatasetFromString(Tools.DicValueString(d, "CarFields"));
					// Values carry over by ControlID. A new field with no old match keeps whatever
					// the reply gave, and the inner break means only the first old field with a
					// given ControlID is used. Example: old f_40 with NewCarValue "2" and a new
					// f_40 from the reply gives the new f_40 the value "2".
					foreach (Dictionary<string, object> f in nfields)
					{
						foreach (Dictionary<string, object> f2 in oldfields)
						{
							if (Tools.DicValueString(f, "ControlID") == Tools.DicValueString(f2, "ControlID"))
							{
								f["NewCarValue"] = Tools.DicValueString(f2, "NewCarValue");
								f["NewCarValueName"] = Tools.DicValueString(f2, "NewCarValueName");
								break;
							}
						}
					}
					gDic["NewCarFields"] = Utils.JsonFromObject(nfields, true);
					// The warning dialog does not stop the flow; the reply is still processed and
					// ac may still be called.
					if (Tools.DicValueString(d, "Message") != "")
					{
						Tools.MessageDialog(MessageDialogType.Warning, "Добавление автомобиля", Tools.DicValueString(d, "Message"), "OK", "", null);
					}
					// A non-empty Cars list ends the chain at once: the reply goes to ac without
					// touching years or auto-picking anything.
					if ((Utils.ListFromString(Tools.DicValueString(d, "Cars"))).Count > 0)
					{
						ac(d);
						return;
					}
					else
					{
						// NewCarYears is replaced only when LockedYears is non-empty; otherwise
						// the list from an earlier reply stays. Example: LockedYears
						// ["2015","2016"] becomes [{year:"2015"},{year:"2016"}].
						if (Tools.DicValueString(d, "LockedYears") != "")
						{
							List<string> years = Utils.ListFromString(Tools.DicValueString(d, "LockedYears"));
							var years2 = new List<Dictionary<string, object>>();
							foreach (string year in years)
							{
								years2.Add(new Dictionary<string, object>()
								{
									{"year",year}
								});
							}
							gDic["NewCarYears"] = years2;
						}

						// Each block below fills an id only while it is still empty and its list
						// holds exactly one entry; an empty list or several entries leave the
						// choice to the user. The flag records that gDic changed, so a request
						// rebuilt from it would differ from the one just sent.
						var needCoRecursy = false;
						if (Tools.DicValueString(gDic, "NewCarYear") == "")
						{
							// NewCarYears is read as the dictionary list built above or left from
							// an earlier reply; the null check covers the case where it was never
							// set.
							var li = (List<Dictionary<string, object>>)Tools.DicValue(gDic, "NewCarYears");
							if (li != null)
							{
								if (li.Count == 1)
								{
									gDic["NewCarYear"] = Tools.DicValueString(li[0], "year");
									needCoRecursy = true;
								};
							}
						}
						if (Tools.DicValueString(gDic, "NewCarProducerId") == "")
						{
							var li = Utils.DatasetFromString(Tools.DicValueString(gDic, "NewCarProducers"));
							if (li != null)
							{
								if (li.Count == 1)
								{
									gDic["NewCarProducerId"] = Tools.DicValueString(li[0], "ProducerId");
									gDic["NewCarProducerName"] = Tools.DicValueString(li[0], "Name");
									needCoRecursy = true;
								};
							}
						}
						if (Tools.DicValueString(gDic, "NewCarModelId") == "")
						{
							var li = Utils.DatasetFromString(Tools.DicValueString(gDic, "NewCarModels"));
							if (li != null)
							{
								if (li.Count == 1)
								{
									gDic["NewCarModelId"] = Tools.DicValueString(li[0], "ModelId");
									gDic["NewCarModelName"] = Tools.DicValueString(li[0], "Name");
									// The model's CarType is kept with it so NewCarRequest sends
									// CarType alongside ModelID.
									gDic["NewCarType"] = Tools.DicValueString(li[0], "CarType");
									needCoRecursy = true;
								};
							}
						}
						if (Tools.DicValueString(gDic, "NewCarModelTypeId") == "")
						{
							var li = Utils.DatasetFromString(Tools.DicValueString(gDic, "NewCarModelTypes"));
							if (li != null)
							{
								if (li.Count == 1)
								{
									gDic["NewCarModelTypeId"] = Tools.DicValueString(li[0], "ModelTypeId");
									gDic["NewCarModelTypeName"] = Tools.DicValueString(li[0], "Name");
									// Power is copied only when the trimmed HorsePower consists of
									// nothing but digits, dots, the letters лс or ЛС and spaces;
									// it is then filtered with the digit-only set. A value such as
									// "150 лс" passes the check, while one containing other
									// letters leaves NewCarPower unchanged.
									if (Utils.IsJustSignes(Tools.DicValueString(li[0], "HorsePower").Trim(), "0123456789.лсЛС "))
									{
										gDic["NewCarPower"] = Utils.JustSignes(Tools.DicValueString(li[0], "HorsePower"), "0123456789");
									}
									needCoRecursy = true;
								};
							}
						}
						if (Tools.DicValueString(gDic, "NewCarEngineId") == "")
						{
							var li = Utils.DatasetFromString(Tools.DicValueString(gDic, "NewCarEngines"));
							if (li != null)
							{
								if (li.Count == 1)
								{
									gDic["NewCarEngineId"] = Tools.DicValueString(li[0], "EngineId");
									gDic["NewCarEngineName"] = Tools.DicValueString(li[0], "Name");
									needCoRecursy = false;
								};
							}
						}
						// The follow-up request is rebuilt from the updated gDic and posted with
						// the same parent and callback, so the next reply can narrow the remaining
						// lists.
						if (needCoRecursy)
						{
							NewCarLoadData2(parent, NewCarRequest(), ac);
						}
						else
						{
							ac(d);
						}
						return;
					}
				},
				(st2) =>
				{
					Tools.Waiting(parent, false);
					// A 400 reaches the caller as a null reply, not as an error dialog; every
					// other failure goes to Error with the response text.
					if (Utils.LastHttpStatus == 400)
					{
						ac(null);
					}
					else
					{
						Error(st2);
					}
				},
				athJson,
				App.Maintoken
			);
		}

		/// <summary>
		/// Builds the body for Car/Create2 from gDic: "Info" with the catalog ids and names, and
		/// "Items" keyed by field ControlID. It only reads gDic and the serialized field list, so
		/// it can be called at any time to capture the current state of the form.
		/// </summary>
		private static Dictionary<string, object> NewCarRequest()
		{
			var res = new Dictionary<string, object>();

			var info = new Dictionary<string, object>()
			{
				{"ProducerID",null},
				{"ModelID",null},
				{"ModelName",null},
				{"CarType",null},
				{"ModelTypeID",null},
				{"ModelTypeName",null},
				{"EngineID",null},
				{"EngineName",null}
			};
			// A value that is an empty string in gDic stays null, so the server receives null
			// instead of "" for an unset level.
			if (Tools.DicValueString(gDic, "NewCarProducerId") != "") { info["ProducerID"] = Tools.DicValueString(gDic, "NewCarProducerId"); }
			if (Tools.DicValueString(gDic, "NewCarModelId") != "") { info["ModelID"] = Tools.DicValueString(gDic, "NewCarModelId"); }
			if (Tools.DicValueString(gDic, "NewCarModelName") != "") { info["ModelName"] = Tools.DicValueString(gDic, "NewCarModelName"); }
			if (Tools.DicValueString(gDic, "NewCarType") != "") { info["CarType"] = Tools.DicValueString(gDic, "NewCarType"); }
			if (Tools.DicValueString(gDic, "NewCarModelTypeId") != "") { info["ModelTypeID"] = Tools.DicValueString(gDic, "NewCarModelTypeId"); }
			if (Tools.DicValueString(gDic, "NewCarModelTypeName") != "") { info["ModelTypeName"] = Tools.DicValueString(gDic, "NewCarModelTypeName"); }
			if (Tools.DicValueString(gDic, "NewCarEngineId") != "") { info["EngineID"] = Tools.DicValueString(gDic, "NewCarEngineId"); }
			if (Tools.DicValueString(gDic, "NewCarEngineName") != "") { info["EngineName"] = Tools.DicValueString(gDic, "NewCarEngineName"); }
			res["Info"] = info;

			var items = new Dictionary<string, object>();
			// VIN and year go in under the fixed keys f_38 and f_34. A field in the loop below
			// with the same ControlID overwrites them because it is assigned later.
			if (Tools.DicValueString(gDic, "NewCarVin") != "") { items["f_38"] = Tools.DicValueString(gDic, "NewCarVin"); }
			if (Tools.DicValueString(gDic, "NewCarYear") != "") { items["f_34"] = Tools.DicValueString(gDic, "NewCarYear"); }

			List<Dictionary<string, object>> cf = Utils.DatasetFromString(Tools.DicValueString(gDic, "NewCarFields"));

			foreach (Dictionary<string, object> f in cf)
			{
				if (Tools.DicValueString(f, "NewCarValue") != "")
				{
					// ControlType 5 holds a serialized list, for example the one written by the
					// OvalTable callback in NewCarUpdate2. Each non-empty element becomes its own
					// item keyed ControlID_index with a zero-based index. Example: ControlID
					// "f_50" with list ["a","","c"] gives f_50_0 = "a" and f_50_2 = "c"; the empty
					// element sends nothing.
					if (Tools.DicValueInt(f, "ControlType") == 5)
					{
						List<string> li = Utils.ListFromString(Tools.DicValueString(f, "NewCarValue"));
						for (int i = 1; i <= li.Count; i++)
						{
							if (li[i - 1] != "")
							{
								items[Tools.DicValueString(f, "ControlID") + "_" + (i - 1).ToString()] = li[i - 1];
							}
						}
					}
					else
					{
						items[Tools.DicValueString(f, "ControlID")] = Tools.DicValueString(f, "NewCarValue");
					}
				}
				else
				{
					// With no user value, the field's existing CarFieldValue is sent; a field with
					// neither value is left out of Items.
					if (Tools.DicValueString(f, "CarFieldValue") != "")
					{
						items[Tools.DicValueString(f, "ControlID")] = Tools.DicValueString(f, "CarFieldValue");
					}
				}
			}

			res["Items"] = items;


			return res;
		}

		/// <summary>
		/// Redraws the popup body from li: one removable cell per string, then an add button and a
		/// confirm button. Remove and add change li in place, so the caller's list holds those
		/// changes even before confirm, and fin receives that same list object.
		/// </summary>
		private static void EditListPopupUpdate
		(
			AbsoluteLayout main,
			TornevioPopup pop,
			List<string> li,
			Action<List<string>> fin
		)
		{
			pop.MainScroll.ChildClear();
			foreach (string s in li)
			{
				pop.MainScroll.ChildAdd
				(
					new TornevioCell
					(
						s,
						new Dictionary<string, object>()
						{
							{"caption",s},
							{"rightbutton",Tools.ColorRenlevexScheme+"renlevex_popup_close.png"},
							{"rightmargin",20}
						},
						false,
						(s1, o1, s2) =>
						{
							// Remove drops the first equal string, so with duplicates a tap on any
							// of them removes one copy; the body is then redrawn from the
							// shortened list and realigned.
							if (s1 == "RIGHTBUTTON")
							{
								li.Remove(s);
								EditListPopupUpdate(main, pop, li, fin);
								pop.Realigh();
							}
						}
					),
					20
				);
			}
			pop.MainScroll.ChildAddSpace(20);
			pop.MainScroll.ChildAdd
			(
				new TornevioButton
				(
					TornevioButtonType.Dot,
					"Добавить значение",
					Tools.Width - 40,
					(o, e) =>
					{
						// "newline" is the popup name AskDialog uses, so a second tap while the
						// ask popup is open does nothing.
						if (Tools.TornevioPopupCheck(main, "newline"))
						{
							return;
						}
						AskDialog
						(
							main,
							"Новое значение",
							AskDialogType.String,
							(s) =>
							{
								// Empty input is ignored, so blank entries never enter the list.
								if (s.Length == 0)
								{
									return;
								}
								li.Add(s);
								EditListPopupUpdate(main, pop, li, fin);
								pop.Realigh();
							}
						);
					}
				),
				20);
			pop.MainScroll.ChildAddSpace(20);

			pop.MainScroll.ChildAdd
			(
				new TornevioButton
				(
					TornevioButtonType.Blue,
					"Подтвердить",
					Tools.Width - 40,
					(o2, e2) =>
					{
						// fin runs before the popup closes, with the list as edited so far.
						fin(li);
						pop.Close();
					}
				),
				20);
			pop.MainScroll.ChildAddSpace(20);
		}

		/// <summary>
		/// Opens a single "EditList" popup over the page's AbsoluteLayout and returns without
		/// change if one with that name is already open. The body is filled before Show so the
		/// popup appears complete.
		/// </summary>
		private static void EditListPopup
		(
			ContentPage parent,
			String cap,
			List<string> li,
			Action<List<string>> fin
		)
		{
			if (Tools.TornevioPopupCheck(parent.Content as AbsoluteLayout, "EditList"))
			{
				return;
			}
			var lpp = new TornevioPopup("EditList", parent.Content as AbsoluteLayout, cap, Tools.ColorRenlevexFrame, true, true, false);

			EditListPopupUpdate(parent.Content as AbsoluteLayout, lpp, li, fin);

			lpp.Show();

		}

		/// <summary>
		/// Rebuilds the whole form inside exp from gDic. With no VIN it shows only the VIN edit and
		/// a spacer; with NewCarRegim "TRACE" it shows free entry and a send button; otherwise it
		/// shows the catalog cascade, the server fields and an add button handled by
		/// NewCarPopupScope. Because choices redraw the form through this method, anything on
		/// screen must be kept in gDic or in the fields JSON, not only in the controls.
		/// </summary>
		private static void NewCarUpdate2
		(
			ContentPage parent,
			TornevioPopup exp,
			Action<Dictionary<string, object>> ac
		)
		{
			// Returns when the popup has no scroll area to fill.
			if (exp.MainScroll == null)
			{
				return;
			}
			exp.MainScroll.ChildClear();
			// q carries parent, exp and ac to the handlers of the VIN search, the catalog combos
			// and the add button.
			NewCarPopupScope q = new NewCarPopupScope { parent = parent, exp = exp, ac = ac };
			var eVin = new TornevioEdit
			(
				TornevioEditType.Edit,
				"Vin №",
				Tools.DicValueString(gDic, "NewCarVin"),
				Tools.Width - 40,
				q.OnVinExecute,
				true,
				"Найти"
			);
			eVin.RightButton.SetType(TornevioButtonType.DisabledSmall);
			exp.MainScroll.ChildAddSpace(10);
			exp.MainScroll.ChildAdd(eVin, 20);
			// Until a VIN is stored, nothing but the VIN edit is shown; the spacer in the else
			// branch keeps the popup tall.
			if (Tools.DicValueString(gDic, "NewCarVin") != "")
			{
				if (Tools.DicValueString(gDic, "NewCarRegim") == "TRACE")
				{
					var eYear = new TornevioEdit
					(
						TornevioEditType.Edit,
						"Год выпуска",
						Tools.DicValueString(gDic, "NewCarYear"),
						Tools.Width - 40,
						(i, s, e) =>
						{
							gDic["NewCarYear"] = e.GetValue(1);
						}
					);
					eYear.SetEditMask(TornevioEditMask.Number);
					exp.MainScroll.ChildAdd(eYear, 20);
					var eType = new TornevioEdit
					(
						TornevioEditType.Combo,
						"Тип ТС",
						Tools.DicValueString(gDic, "NewCarTypeName"),
						Tools.Width - 40,
						(i, s, e) =>
						{
							// Each combo here follows one pattern. The name is cleared first, so
							// closing the list without a choice leaves the field empty on the next
							// redraw. Any popup already open under the key s is closed before a
							// new one with that key is made, so repeated taps leave one list.
							// Picking a cell stores the name, closes the list and redraws the
							// form.
							gDic["NewCarTypeName"] = "";
							var li = (List<Dictionary<string, object>>)gDic["NewCarTypes"];
							Tools.TornevioPopupClose(parent.Content, s);
							TornevioPopup lp = new TornevioPopup
							(
								s,
								parent.Content as AbsoluteLayout,
								"Тип ТС",
								Tools.ColorRenlevexFrame,
								true,
								true,
								false
							);
							foreach (Dictionary<string, object> d in li)
							{
								lp.MainScroll.ChildAdd
								(
									new TornevioCell
									(
										Tools.DicValueString(d, "name"),
											new Dictionary<string, object>() { { "caption", Tools.DicValueString(d, "name") } },
										false,
										(s1, o1, s2) =>
										{
											gDic["NewCarTypeName"] = Tools.DicValueString(d, "name");
											gDic["NewCarTypeName"] = Tools.DicValueString(d, "name");
											Tools.TornevioPopupClose(parent.Content, s);
											NewCarUpdate2(parent, exp, ac);
										}
									)
								);
							}
							lp.Show();
						}
					);
					exp.MainScroll.ChildAdd(eType, 20);
					var eKuzov = new TornevioEdit
					(
						TornevioEditType.Combo,
						"Тип кузова",
						Tools.DicValueString(gDic, "NewCarKuzovName"),
						Tools.Width - 40,
						(i, s, e) =>
						{
							gDic["NewCarKuzovName"] = "";
							var li = (List<Dictionary<string, object>>)gDic["NewCarKuzovs"];
							Tools.TornevioPopupClose(parent.Content, s);
							TornevioPopup lp = new TornevioPopup
							(
								s,
								parent.Content as AbsoluteLayout,
								"Тип Кузова",
								Tools.ColorRenlevexFrame,
								true,
								true,
								false
							);
							foreach (Dictionary<string, object> d in li)
							{
								lp.MainScroll.ChildAdd
								(
									new TornevioCell
									(
										Tools.DicValueString(d, "name"),
											new Dictionary<string, object>() { { "caption", Tools.DicValueString(d, "name") } },
										false,
										(s1, o1, s2) =>
										{
											gDic["NewCarKuzovName"] = Tools.DicValueString(d, "name");
											gDic["NewCarKuzovName"] = Tools.DicValueString(d, "name");
											Tools.TornevioPopupClose(parent.Content, s);
											NewCarUpdate2(parent, exp, ac);
										}
									)
								);
							}
							lp.Show();
						}
					);
					exp.MainScroll.ChildAdd(eKuzov, 20);
					var eFuel = new TornevioEdit
					(
						TornevioEditType.Combo,
						"Тип топлива",
						Tools.DicValueString(gDic, "NewCarFuelName"),
						Tools.Width - 40,
						(i, s, e) =>
						{
							gDic["NewCarFuelName"] = "";
							var li = (List<Dictionary<string, object>>)gDic["NewCarFuels"];
							Tools.TornevioPopupClose(parent.Content, s);
							TornevioPopup lp = new TornevioPopup
							(
								s,
								parent.Content as AbsoluteLayout,
								"Тип топлива",
								Tools.ColorRenlevexFrame,
								true,
								true,
								false
							);
							foreach (Dictionary<string, object> d in li)
							{
								lp.MainScroll.ChildAdd
								(
									new TornevioCell
									(
										Tools.DicValueString(d, "name"),
											new Dictionary<string, object>() { { "caption", Tools.DicValueString(d, "name") } },
										false,
										(s1, o1, s2) =>
										{
											gDic["NewCarFuelName"] = Tools.DicValueString(d, "name");
											gDic["NewCarFuelName"] = Tools.DicValueString(d, "name");
											Tools.TornevioPopupClose(parent.Content, s);
											NewCarUpdate2(parent, exp, ac);
										}
									)
								);
							}
							lp.Show();
						}
					);
					exp.MainScroll.ChildAdd(eFuel, 20);
					var ePrivod = new TornevioEdit
					(
						TornevioEditType.Combo,
						"Привод",
						Tools.DicValueString(gDic, "NewCarPrivodName"),
						Tools.Width - 40,
						(i, s, e) =>
						{
							gDic["NewCarPrivodName"] = "";
							var li = (List<Dictionary<string, object>>)gDic["NewCarPrivods"];
							Tools.TornevioPopupClose(parent.Content, s);
							TornevioPopup lp = new TornevioPopup
							(
								s,
								parent.Content as AbsoluteLayout,
								"Привод",
								Tools.ColorRenlevexFrame,
								true,
								true,
								false
							);
							foreach (Dictionary<string, object> d in li)
							{
								lp.MainScroll.ChildAdd
								(
									new TornevioCell
									(
										Tools.DicValueString(d, "name"),
											new Dictionary<string, object>() { { "caption", Tools.DicValueString(d, "name") } },
										false,
										(s1, o1, s2) =>
										{
											gDic["NewCarPrivodName"] = Tools.DicValueString(d, "name");
											gDic["NewCarPrivodName"] = Tools.DicValueString(d, "name");
											Tools.TornevioPopupClose(parent.Content, s);
											NewCarUpdate2(parent, exp, ac);
										}
									)
								);
							}
							lp.Show();
						}
					);
					exp.MainScroll.ChildAdd(ePrivod, 20);

					// Producer, model and engine are typed freely here. Of these, NewCarRequest
					// sends the model and engine names.
					var eProducer = new TornevioEdit
					(
						TornevioEditType.Edit,
						"Марка",
						Tools.DicValueString(gDic, "NewCarProducerName"),
						Tools.Width - 40,
						(i, s, e) =>
						{
							gDic["NewCarProducerName"] = e.GetValue(1);
						}
					);
					exp.MainScroll.ChildAdd(eProducer, 20);

					var eModel = new TornevioEdit
					(
						TornevioEditType.Edit,
						"Модель",
						Tools.DicValueString(gDic, "NewCarModelName"),
						Tools.Width - 40,
						(i, s, e) =>
						{
							gDic["NewCarModelName"] = e.GetValue(1);
						}
					);
					exp.MainScroll.ChildAdd(eModel, 20);

					var eEngine = new TornevioEdit
					(
						TornevioEditType.Edit,
						"Модель двигателя",
						Tools.DicValueString(gDic, "NewCarEngineName"),
						Tools.Width - 40,
						(i, s, e) =>
						{
							gDic["NewCarEngineName"] = e.GetValue(1);
						}
					);
					exp.MainScroll.ChildAdd(eEngine, 20);

					var ePower = new TornevioEdit
					(
						TornevioEditType.Edit,
						"Мощность двигателя (л.с.)",
						Tools.DicValueString(gDic, "NewCarPower"),
						Tools.Width - 40,
						(i, s, e) =>
						{
							gDic["NewCarPower"] = e.GetValue(1);
						}
					);
					ePower.SetEditMask(TornevioEditMask.Number);
					exp.MainScroll.ChildAdd(ePower, 20);

					var eV = new TornevioEdit
					(
						TornevioEditType.Edit,
						"Объем двигателя (куб.см.)",
						Tools.DicValueString(gDic, "NewCarVolume"),
						Tools.Width - 40,
						(i, s, e) =>
						{
							gDic["NewCarVolume"] = e.GetValue(1);
						}
					);
					eV.SetEditMask(TornevioEditMask.Number);
					exp.MainScroll.ChildAdd(eV, 20);

					exp.MainScroll.ChildAddSpace(10);
					exp.MainScroll.ChildAdd
					(
						new TornevioButton
						(
							TornevioButtonType.Blue,
							"Отправить",
							Tools.Width - 40,
							(o, e) =>
							{
								// The request is built at tap time, so it reflects every edit
								// stored in gDic up to that moment.
								NewCarLoadData2
								(
									parent,
									NewCarRequest(),
									ac
								);
							}
						),
						20
					);
				}
				else
				{
					var EYear = new TornevioEdit
							(
								TornevioEditType.Combo,
								"Год выпуска",
								Tools.DicValueString(gDic, "NewCarYear"),
								Tools.Width - 40,
								(i, s, e) =>
								{
									// Choosing a year clears it and every id below it, redraws the
									// form, then hands control to q. With those ids empty,
									// NewCarRequest sends null for them and NewCarLoadData2 may
									// auto-pick them again. Only ids are cleared, so the old names
									// stay visible until replaced.
									gDic["NewCarYear"] = "";
									gDic["NewCarProducerId"] = "";
									gDic["NewCarModelId"] = "";
									gDic["NewCarModelTypeId"] = "";
									gDic["NewCarEngineId"] = "";
									NewCarUpdate2(parent, exp, ac);
									q.OnYearExecute(i, s, e);
								}
							);
					exp.MainScroll.ChildAdd(EYear, 20);
					var EProducer = new TornevioEdit
							(
								TornevioEditType.Combo,
								"Марка",
								Tools.DicValueString(gDic, "NewCarProducerName"),
								Tools.Width - 40,
								(i, s, e) =>
								{
									// Same cascade one level down: the producer and every id after
									// it are cleared before delegating.
									gDic["NewCarProducerId"] = "";
									gDic["NewCarModelId"] = "";
									gDic["NewCarModelTypeId"] = "";
									gDic["NewCarEngineId"] = "";
									NewCarUpdate2(parent, exp, ac);
									q.OnProducerExecute(i, s, e);
								}
							);
					exp.MainScroll.ChildAdd(EProducer, 20);
					var EModel = new TornevioEdit
							(
								TornevioEditType.Combo,
								"Модель",
								Tools.DicValueString(gDic, "NewCarModelName"),
								Tools.Width - 40,
								(i, s, e) =>
								{
									gDic["NewCarModelId"] = "";
									gDic["NewCarModelTypeId"] = "";
									gDic["NewCarEngineId"] = "";
									NewCarUpdate2(parent, exp, ac);
									q.OnModelExecute(i, s, e);
								}
							);
					exp.MainScroll.ChildAdd(EModel, 20);
					var EType = new TornevioEdit
							(
								TornevioEditType.Combo,
								"Модификация",
								Tools.DicValueString(gDic, "NewCarModelTypeName"),
								Tools.Width - 40,
								(i, s, e) =>
								{
									gDic["NewCarModelTypeId"] = "";
									gDic["NewCarEngineId"] = "";
									NewCarUpdate2(parent, exp, ac);
									q.OnModificationExecute(i, s, e);
								}
							);
					exp.MainScroll.ChildAdd(EType, 20);
					var EEngine = new TornevioEdit
							(
								TornevioEditType.Combo,
								"Модель двигателя",
								Tools.DicValueString(gDic, "NewCarEngineName"),
								Tools.Width - 40,
								(i, s, e) =>
								{
									gDic["NewCarEngineId"] = "";
									NewCarUpdate2(parent, exp, ac);
									q.OnEngineExecute(i, s, e);
								}
							);
					exp.MainScroll.ChildAdd(EEngine, 20);
					// fields is a parsed copy. Every edit below writes into its entry f and
					// serializes the whole list back to NewCarFields, so the next redraw and
					// NewCarRequest see the change.
					List<Dictionary<string, object>> fields =
						Utils.DatasetFromString(Tools.DicValueString(gDic, "NewCarFields"));
					foreach (Dictionary<string, object> f in fields)
					{
						// f_37 with no CarFieldValue takes NewCarPower when it is known. This runs
						// at every redraw, so the power value is written back into the field each
						// time.
						if (Tools.DicValueString(f, "ControlID") == "f_37" && Tools.DicValueString(f, "CarFieldValue") == "")
						{
							if (Tools.DicValueString(gDic, "NewCarPower") != "")
							{
								f["NewCarValue"] = Tools.DicValueString(gDic, "NewCarPower");
								gDic["NewCarFields"] = Utils.JsonFromObject(fields, true);
							}
						}
						// ControlType picks the control: 1 or 6 give a text edit, 2 a
						// numeric-keyboard edit, 3 or 4 a choice from f["Data"], and 5 depends on
						// CarFieldType. Any other type adds no control.
						if (Tools.DicValueInt(f, "ControlType") == 1 || Tools.DicValueInt(f, "ControlType") == 6)
						{
							var ef = new TornevioEdit
							(
								TornevioEditType.Edit,
								Tools.DicValueString(f, "CarFieldName"),
								Tools.DicValueString(f, "NewCarValue"),
								Tools.Width - 40,
								(i, s, e) =>
								{
									f["NewCarValue"] = e.GetValue(1);
									gDic["NewCarFields"] = Utils.JsonFromObject(fields);
								}
							);
							exp.MainScroll.ChildAdd(ef, 20);
						}
						if (Tools.DicValueInt(f, "ControlType") == 2)
						{
							var ef = new TornevioEdit
							(
								TornevioEditType.Edit,
								Tools.DicValueString(f, "CarFieldName"),
								Tools.DicValueString(f, "NewCarValue"),
								Tools.Width - 40,
								(i, s, e) =>
								{
									f["NewCarValue"] = e.GetValue(1);
									gDic["NewCarFields"] = Utils.JsonFromObject(fields);
								}
							);
							ef.Edit1.Keyboard = Xamarin.Forms.Keyboard.Numeric;
							exp.MainScroll.ChildAdd(ef, 20);
						}
						if (Tools.DicValueInt(f, "ControlType") == 4 || Tools.DicValueInt(f, "ControlType") == 3)
						{
							var ec = new TornevioEdit
							(
								TornevioEditType.Combo,
								Tools.DicValueString(f, "CarFieldName"),
								Tools.DicValueString(f, "NewCarValueName"),
								Tools.Width - 40,
								(i, s, e) =>
								{
									// As with the other combos, the value is cleared before the
									// list opens and is set again only when a cell is picked.
									f["NewCarValue"] = "";
									f["NewCarValueName"] = "";
									gDic["NewCarFields"] = Utils.JsonFromObject(fields);
									var li = (List<Dictionary<string, object>>)f["Data"];
									Tools.TornevioPopupClose(parent.Content, s);
									TornevioPopup lp = new TornevioPopup
									(
										s,
										parent.Content as AbsoluteLayout,
										Tools.DicValueString(f, "CarFieldName"),
										Tools.ColorRenlevexFrame,
										true,
										true,
										false
									);
									foreach (Dictionary<string, object> d in li)
									{
										// For f_34, entries are shown and stored by valueid alone.
										// Other fields show valuename and store valueid, keeping
										// the name in NewCarValueName for display.
										if (Tools.DicValueString(f, "ControlID") == "f_34")
										{
											lp.MainScroll.ChildAdd
											(
												new TornevioCell
												(
													Tools.DicValueString(d, "valueid"),
													new Dictionary<string, object>() { { "caption", Tools.DicValueString(d, "valueid") } },
													false,
													(s1, o1, s2) =>
													{
														f["NewCarValue"] = Tools.DicValueString(d, "valueid");
														f["NewCarValueName"] = Tools.DicValueString(d, "valueid");
														gDic["NewCarFields"] = Utils.JsonFromObject(fields);
														Tools.TornevioPopupClose(parent.Content, s);
														NewCarUpdate2(parent, exp, ac);
													}
												)
											);
										}
										else
										{
											lp.MainScroll.ChildAdd
											(
												new TornevioCell
												(
													Tools.DicValueString(d, "valuename"),
													new Dictionary<string, object>() { { "caption", Tools.DicValueString(d, "valuename") } },
													false,
													(s1, o1, s2) =>
													{
														f["NewCarValue"] = Tools.DicValueString(d, "valueid");
														f["NewCarValueName"] = Tools.DicValueString(d, "valuename");
														gDic["NewCarFields"] = Utils.JsonFromObject(fields);
														Tools.TornevioPopupClose(parent.Content, s);
														NewCarUpdate2(parent, exp, ac);
													}
												)
											);
										}
									}
									lp.Show();
								}
							);
							exp.MainScroll.ChildAdd(ec, 20);
						};
						if (Tools.DicValueInt(f, "ControlType") == 5)
						{
							// CarFieldType 39 gets a header cell with the field name and its rem
							// text, then a framed OvalTable. Its callback stores the list as JSON
							// in NewCarValue, which NewCarRequest splits into ControlID_index
							// items.
							if (Tools.DicValueInt(f, "CarFieldType") == 39)
							{
								exp.MainScroll.ChildAdd
								(
									new TornevioCell
									(
										"",
										new Dictionary<string, object>()
										{
											{"caption", Tools.DicValueString(f, "CarFieldName")},
											{"detail", Tools.DicValueString(f, "rem")},
											{"rightmargin","40"},
											{"backgroundcolor",Tools.ColorRenlevexFrame}
										},
										false,
										null
									),
									20
								);
								// FrameStart and FrameEnd are called as a pair around the table's
								// ChildAdd.
								exp.MainScroll.FrameStart
								(
									null,
									true
								);
								exp.MainScroll.ChildAdd
								(
									OvalTable
									(
										parent.Content as AbsoluteLayout,
										f,
										(li) =>
										{
											f["NewCarValue"] = Utils.JsonFromObject(li);
											gDic["NewCarFields"] = Utils.JsonFromObject(fields);
										}
									)
								);
								exp.MainScroll.FrameEnd();
							}
							else if (Tools.DicValueInt(f, "CarFieldType") == 89)
							{
								// CarFieldType 89 gets a single text edit instead of a value list.
								var ef = new TornevioEdit
								(
									TornevioEditType.Edit,
									Tools.DicValueString(f, "CarFieldName"),
									Tools.DicValueString(f, "NewCarValueName"),
									Tools.Width - 40,
									(i, s, e) =>
									{
										f["NewCarValue"] = e.GetValue(1);
										gDic["NewCarFields"] = Utils.JsonFromObject(fields);
									}
								);
								exp.MainScroll.ChildAdd(ef, 20);
							}
							else
							{
								var ec = new TornevioEdit
								(
									TornevioEditType.Combo,
									Tools.DicValueString(f, "CarFieldName"),
									Tools.DicValueString(f, "NewCarValueName"),
									Tools.Width - 40,
									(i, s, e) =>
									{
										f["NewCarValue"] = "";
										f["NewCarValueName"] = "";
										gDic["NewCarFields"] = Utils.JsonFromObject(fields);
										var li = (List<Dictionary<string, object>>)f["Data"];
										Tools.TornevioPopupClose(parent.Content, s);
										TornevioPopup lp = new TornevioPopup
										(
											s,
											parent.Content as AbsoluteLayout,
											Tools.DicValueString(f, "CarFieldName"),
											Tools.ColorRenlevexFrame,
											true,
											true,
											false
										);
										foreach (Dictionary<string, object> d in li)
										{
											lp.MainScroll.ChildAdd
											(
												new TornevioCell
												(
													Tools.DicValueString(d, "valuename"),
													new Dictionary<string, object>() { { "caption", Tools.DicValueString(d, "valuename") } },
													false,
													(s1, o1, s2) =>
													{
														f["NewCarValue"] = Tools.DicValueString(d, "valueid");
														f["NewCarValueName"] = Tools.DicValueString(d, "valuename");
														gDic["NewCarFields"] = Utils.JsonFromObject(fields);
														Tools.TornevioPopupClose(parent.Content, s);
														NewCarUpdate2(parent, exp, ac);
													}
												)
											);
										}
										lp.Show();
									}
								);
								exp.MainScroll.ChildAdd(ec, 20);
							}
						}
					}

					exp.MainScroll.ChildAddSpace(10);
					// The add action is left to q.OnApplyClick, which has the same parent, popup
					// and callback as the rest of the form.
					exp.MainScroll.ChildAdd
					(
						new TornevioButton
						(
							TornevioButtonType.Blue,
							"Добавить",
							Tools.Width - 40,
							q.OnApplyClick
						),
						20
					);
				}
			}
			else
			{
				// Without a VIN, this spacer of screen height minus 50 keeps the popup full
				// height.
				exp.MainScroll.ChildAddSpace(Tools.Height - 50);
			}
			// The trailing spacer leaves room below the last control in every mode.
			exp.MainScroll.ChildAddSpace(20);

		}


		/// <summary>
		/// Shows a popup named "newline" with one edit and an add button. s tracks the text as
		/// typed; add closes the popup and passes s to fin. A positive len caps the length and
		/// upchar forces upper case. If the user never types, fin receives v unchanged except for
		/// the length cap.
		/// </summary>
		private static void AskDialog
		(
			AbsoluteLayout parent,
			string cap,
			AskDialogType dt,
			Action<string> fin,
			int len = 0,
			string v = "",
			bool upchar = false
		)
		{
			String s = v;
			TornevioEdit e1 = new TornevioEdit
			(
				TornevioEditType.Edit,
				"",
				v,
				Tools.Width - 40,
				(i1, s1, e2) =>
				{
					// Only TextChanged events are handled; other events from the edit leave s
					// untouched.
					if (s1 == "TextChanged")
					{
						s = e2.GetValue(1).ToString();
						if (upchar)
						{
							s = s.ToUpper();
						}
						if (len > 0)
						{
							// Example: with len 5 and upchar set, typing "abcdefg" leaves s as
							// "ABCDE".
							if (s.Length > len)
							{
								s = s.Substring(0, len);
							}
						}
						// The text is written back only when filtering changed it, so normal
						// typing is not rewritten and the write stops once the text matches s.
						if (e2.Edit1.Text != s)
						{
							e2.Edit1.Text = s;
						}
					}
				}
			);
			if (dt == AskDialogType.Number)
			{
				e1.Edit1.Keyboard = Xamarin.Forms.Keyboard.Numeric;
			}
			var lpp = new TornevioPopup("newline", parent, cap, Tools.ColorRenlevexFrame, true, true, false);
			lpp.MainScroll.ChildAdd(e1, 20);
			// The spacer of two thirds of the screen height pushes the button down, below the area
			// the keyboard covers.
			lpp.MainScroll.ChildAddSpace(Tools.Height / 3d * 2d);
			lpp.MainScroll.ChildAdd
			(
				new TornevioButton
				(
					TornevioButtonType.Blue,
					"Добавить",
					Tools.Width - 40,
					(o2, e2) =>
					{
						// The cap is applied again on add because an untouched initial v never
						// passed through the TextChanged handler. Example: v "ABCDEFG" with len 5
						// sends "ABCDE".
						if (len > 0)
						{
							if (s.Length > len)
							{
								s = s.Substring(0, len);
							}
						}
						// The popup is closed before fin runs, so the ask popup is already closed
						// when fin redraws the list.
						lpp.Close();
						fin(s);
					}
				),
				20
			);
			lpp.MainScroll.ChildAddSpace(20);
			lpp.Show();
		}
	}
}
