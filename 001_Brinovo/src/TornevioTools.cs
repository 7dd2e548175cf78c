/*
 * Builds Xamarin.Forms popups for three flows: entering a new car's code fields and saving the
 * car, choosing one item from a searchable list, and adding a parts notepad entry. The static
 * dictionary gDic holds the form state that these flows read and write. OvalTable and
 * NewCarAddComplete use its NewCar* keys: the first renders and edits eleven code fields, the
 * second validates them and posts them to the server. TornevioPopupList opens a list popup and
 * hands row building to TornevioPopupListUpdate, which runs again whenever the search text is
 * completed. NewNoteCard seeds gDic and, when given a part number, loads catalog data before
 * showing the form. NewNoteUpdate rebuilds that form from gDic after each change, and
 * NewNoteAskBrend applies the result of a catalog lookup.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Plugin.Fingerprint;
using ZXing.Net.Mobile.Forms;
using ZXing.Mobile;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Forms;
using Xamarin.Essentials;
using Common;

namespace Brinovo
{
    partial class TornevioTools
    {
        /// <summary>
        /// Builds a 160-high panel of 11 tappable labels in rows of 2, 3, 3 and 3. Each label shows
        /// its stored value in bold, or a run of zeros as long as that field's maximum length.
        /// Tapping a label opens a string dialog hosted in parent. After every edit, the full list
        /// of 11 values is passed to change.
        /// </summary>
        private static AbsoluteLayout OvalTable(AbsoluteLayout parent, Dictionary<string, object> dic, Action<List<string>> change)
        {
            AbsoluteLayout p1 = new AbsoluteLayout();
            p1.WidthRequest = Tools.Width - 40;
            p1.HeightRequest = 160;

            // Maximum lengths are matched to fields by position; a field with no entry in
            // MaxLength defaults to 3 characters.
            List<string> maxLength = Utils.ListFromString(Tools.DicValueString(dic, "MaxLength"));
            List<string> newValue = Utils.ListFromString(Tools.DicValueString(dic, "NewCarValue"));
            // A stored list shorter than 11 is thrown away and replaced by 11 empty strings, so
            // newValue[0..10] is always in range below; a longer list is kept unchanged.
            if (newValue.Count < 11)
            {
                newValue.Clear();
                for (int i = 1; i <= 11; i++)
                {
                    newValue.Add("");
                }
            }

            // One recognizer serves all labels. The tapped label comes from the sender, and its
            // field number comes from its ClassId with the two-character "i_" prefix removed, e.g.
            // "i_10" gives 10.
            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += ((object o, EventArgs e) =>
            {
                int ind = Tools.ToInt(((Label)o).ClassId.Substring(2));
                int cnt = 3;
                if (ind <= maxLength.Count)
                {
                    cnt = Tools.ToInt(maxLength[ind - 1]);
                }
                string val = ((Label)o).Text;
                // A text made only of zeros counts as the placeholder, so the dialog opens empty
                // instead of prefilled; a real value made only of zeros also opens empty.
                if (val.Replace("0", "") == "")
                {
                    val = "";
                }
                // This caption is the fallback for any unlisted index. Fields 4 and 5 share a
                // caption, and so do fields 6 and 7.
                String caption = "Значение в поле";
                if (ind == 1) { caption = "Тип автомобиля"; }
                if (ind == 2) { caption = "Заводской номер"; }
                if (ind == 3) { caption = "Уровень электрооснащенности"; }
                if (ind == 4 || ind == 5) { caption = "Дополнительная комплектация"; }
                if (ind == 6) { caption = "Код краски"; }
                if (ind == 7) { caption = "Код краски"; }
                if (ind == 8) { caption = "Код обивки салона"; }
                if (ind == 9) { caption = "Технические характеристики"; }
                if (ind == 10) { caption = "Отделка сидений"; }
                if (ind == 11) { caption = "Вид внутренней отделки"; }
                AskDialog(parent, caption, AskDialogType.String, s =>
                {
                    // Non-empty input is shown uppercased, but newValue stores s exactly as
                    // entered. Empty input brings back the zero placeholder, which requires cnt to
                    // be at most 13, the placeholder's length.
                    if (s != "")
                    {
                        ((Label)o).Text = s.ToUpper();
                        ((Label)o).FontAttributes = FontAttributes.Bold;
                        ((Label)o).TextColor = Color.FromHex(Tools.ColorRenlevexText);
                    }
                    else
                    {
                        ((Label)o).FontAttributes = FontAttributes.None;
                        ((Label)o).Text = "0000000000000".Substring(0, cnt);
                        ((Label)o).TextColor = Color.FromHex(Tools.ColorRenlevexGrayText);
                    }
                    // newValue is captured by the closure, so later taps see earlier edits, and
                    // change receives the same list instance every time.
                    newValue[ind - 1] = (s);
                    change(newValue);
                }, cnt, val);
            });

            // The positions use integer division. Fields 1 and 2 split row 0 into halves. Fields
            // 3, 6 and 9 take the first third at y = i/3*40, giving 40, 80 and 120. Fields 4, 7
            // and 10 use (i-1)/3 and fields 5, 8 and 11 use (i-2)/3, which gives the same rows.
            // The last row ends at 160, matching HeightRequest.
            for (int i = 1; i <= 11; i++)
            {
                int cnt = 3;
                if (i <= maxLength.Count)
                {
                    cnt = Tools.ToInt(maxLength[i - 1]);
                }

                Label l = new Label();
                if (newValue[i - 1] != "")
                {
                    l.Text = newValue[i - 1];
                    l.FontAttributes = FontAttributes.Bold;
                    l.TextColor = Color.FromHex(Tools.ColorRenlevexText);
                }
                else
                {
                    l.Text = "0000000000000".Substring(0, cnt);
                    l.TextColor = Color.FromHex(Tools.ColorRenlevexGrayText);
                }
                if (i == 1)
                    AbsoluteLayout.SetLayoutBounds(l, new Rectangle(0, 0, p1.WidthRequest / 2, 40));
                if (i == 2)
                    AbsoluteLayout.SetLayoutBounds(l, new Rectangle(p1.WidthRequest / 2, 0, p1.WidthRequest / 2, 40));
                if (i == 3 || i == 6 || i == 9)
                    AbsoluteLayout.SetLayoutBounds(l, new Rectangle(0, (i / 3) * 40, p1.WidthRequest / 3, 40));
                if (i == 4 || i == 7 || i == 10)
                    AbsoluteLayout.SetLayoutBounds(l, new Rectangle(p1.WidthRequest / 3, ((i - 1) / 3) * 40, p1.WidthRequest / 3, 40));
                if (i == 5 || i == 8 || i == 11)
                    AbsoluteLayout.SetLayoutBounds(l, new Rectangle(p1.WidthRequest / 3 * 2, ((i - 2) / 3) * 40, p1.WidthRequest / 3, 40));
                l.HorizontalTextAlignment = TextAlignment.Center;
                l.VerticalTextAlignment = TextAlignment.Center;
                // The 1-based field number stored here is what the tap handler parses back.
                l.ClassId = "i_" + i.ToString();
                l.GestureRecognizers.Add(tap);
                p1.Children.Add(l);
            }

            return p1;
        }

        /// <summary>
        /// Only forwards to NewCarCard2; the return that follows has no further effect.
        /// </summary>
        public static void NewCarCard(ContentPage parent, Action<Dictionary<string, object>> ac)
        {
            NewCarCard2(parent, ac);
            return;
        }

        private static void NewCarAddComplete(ContentPage parent, TornevioPopup exp, Action<Dictionary<string, object>> ac)
        {
            // The checks run in a fixed order, and the first missing field shows a warning and
            // stops. Power must also contain only the digits 0-9, so "150" passes while "150.5" or
            // "150 л.с." is rejected.
            if (Tools.DicValueString(gDic, "NewCarVin") == "") { Tools.MessageDialog(MessageDialogType.Warning, "Новый автомобиль", "Вы не указали VIN транспортного средства", "OK", "", null); return; }
            if (Tools.DicValueString(gDic, "NewCarTypeId") == "") { Tools.MessageDialog(MessageDialogType.Warning, "Новый автомобиль", "Вы не указали тип транспортного средства", "OK", "", null); return; }
            if (Tools.DicValueString(gDic, "NewCarYear") == "") { Tools.MessageDialog(MessageDialogType.Warning, "Новый автомобиль", "Вы не указали год выпуска транспортного средства", "OK", "", null); return; }
            if (Tools.DicValueString(gDic, "NewCarProducerId") == "") { Tools.MessageDialog(MessageDialogType.Warning, "Новый автомобиль", "Вы не указали марку транспортного средства", "OK", "", null); return; }
            if (Tools.DicValueString(gDic, "NewCarModelId") == "") { Tools.MessageDialog(MessageDialogType.Warning, "Новый автомобиль", "Вы не указали модель транспортного средства", "OK", "", null); return; }
            if (Tools.DicValueString(gDic, "NewCarPower") == "") { Tools.MessageDialog(MessageDialogType.Warning, "Новый автомобиль", "Вы не указали мощность двигателя", "OK", "", null); return; }
            if (Utils.IsJustSignes(Tools.DicValueString(gDic, "NewCarPower"), "0123456789") == false) { Tools.MessageDialog(MessageDialogType.Warning, "Новый автомобиль", "Поле \"Мощность двигателя\" должно содержать ЦЕЛОЕ ЧИСЛО лошадиных сил двигателя.", "OK", "", null); return; }
            string url = Tools.urlroot2 + "Car/Create";

            Dictionary<string, object> dic = new Dictionary<string, object>();
            // These six keys are copied as the objects stored in gDic. ModelTypeId and EngineId
            // are added only when non-empty, and EngineId is sent as a string.
            dic["CarType"] = gDic["NewCarTypeId"];
            dic["Year"] = gDic["NewCarYear"];
            dic["Vin"] = gDic["NewCarVin"];
            dic["HP"] = gDic["NewCarPower"];
            dic["ProducerId"] = gDic["NewCarProducerId"];
            dic["ModelId"] = gDic["NewCarModelId"];
            if (Tools.DicValueString(gDic, "NewCarModelTypeId") != "")
            {
                dic["ModelTypeId"] = gDic["NewCarModelTypeId"];
            }
            if (Tools.DicValueString(gDic, "NewCarEngineId") != "")
            {
                dic["EngineId"] = Tools.DicValueString(gDic, "NewCarEngineId");
            }
            string json = Utils.JsonFromObject(dic);
            // The waiting indicator is shown before the post and cleared first thing in the
            // success callback.
            Tools.Waiting(parent, true);
            Utils.PostUrlContent(url, st =>
            {
                Tools.Waiting(parent, false);
                Dictionary<string, object> p = Utils.DictFromString(st);
                // A non-empty Message in the reply is treated as an error and leaves the popup
                // open. Otherwise the success event fires, ac receives the parsed reply and the
                // popup closes.
                if (Tools.DicValueString(p, "Message") != "") { Error(Tools.DicValueString(p, "Message")); return; }
                Tools.ToEvent("Tornevio_NewCarAddOk");
                ac(p);
                exp.Close();
            }, Error, json, App.Maintoken);
        }

        /// <summary>
        /// Builds a hint for re-checking a VIN. A VIN under 17 characters gets its length worded
        /// through RusForms, e.g. 3 picks one of the three supplied plural forms. A longer VIN gets
        /// a note only if it contains an uppercase 'Q'. The list of common typos is always
        /// appended.
        /// </summary>
        private static string NewCarCheckVinMessage(string vin)
        {
            string s = "Проверьте еще раз правильно ли введен VIN (Номер кузова). ";
            if (vin.Length < 17) { s += "Вы ввели " + Utils.RusForms(vin.Length, "знак", "знака", "знаков", true) + ". VIN — 17 (14) символов (латинские буквы и цифр). Кузов — 5..17 символов (только латинские буквы, цифры и тире). "; }
            else if (vin.Contains("Q")) { s += "Символ 'Q' недопустим. "; }
            s += "Наиболее часто встречающиеся опечатки V c W или U, 1 c J, F c P, G с J";
            return s;
        }

        /// <summary>
        /// Clears the scroll and re-adds one cell per item whose caption is non-empty and, when a
        /// filter is set, contains the filter text case-insensitively. The item whose key equals
        /// value is drawn in blue.
        /// </summary>
        private static void TornevioPopupListUpdate(string filter, TornevioPopup lpp, List<Dictionary<string, object>> list, string keyfield, string capfield, string value, Action<Dictionary<string, object>> ac,
            Func<Dictionary<string, object>, string> askdetail = null,
            Func<Dictionary<string, object>, List<Dictionary<string, object>>> asksubdetail = null,
            Func<Dictionary<string, object>, string> askgroupname = null)
        {
            string topcap = "";

            lpp.MainScroll.ChildClear();
            foreach (Dictionary<string, object> d in list)
            {
                if (Tools.DicValueString(d, capfield) != "")
                {
                    if (filter != null && filter.Length > 0)
                    {
                        if (Tools.DicValueString(d, capfield).ToLower().Contains(filter.ToLower()) == false)
                        {
                            continue;
                        }
                    }

                    string txtcol = Tools.ColorRenlevexText;
                    if (Tools.DicValueString(d, keyfield) == value)
                    {
                        txtcol = Tools.ColorRenlevexBlue;
                    }

                    // The uppercased first letter is shown only when it differs from the previous
                    // row's letter; repeats and digits get a blank. E.g. "Audi", "Alfa", "BMW"
                    // give "A", " ", "B".
                    string fl = Tools.DicValueString(d, capfield);
                    if (fl != "") { fl = fl.Substring(0, 1).ToUpper(); }
                    if (topcap != fl) { topcap = fl; } else { fl = " "; }
                    if (fl != "" && Utils.CharIsNumber(fl[0])) { fl = " "; }

                    string det = "";
                    // A bold group header is added before the item every time askgroupname returns
                    // non-null for it, so two items in one group each get their own header.
                    if (askgroupname != null)
                    {
                        string gr = askgroupname(d);
                        if (gr != null)
                        {
                            lpp.MainScroll.ChildAdd(
                                new TornevioCell(Utils.JsonFromObject(d),
                                    new Dictionary<string, object>()
                                    {
                                        { "caption", gr},
                                        { "captioncolor", Tools.ColorRenlevexText},
                                        { "captionstyle", "Bold"},
                                        { "rightmargin", 20},
                                        { "backgroundcolor", Tools.ColorRenlevexFrame }
                                    }));

                        }
                    }
                    if (askdetail != null)
                    {
                        det = askdetail(d);
                    }
                    List<Dictionary<string, object>> sl = new List<Dictionary<string, object>>();
                    if (asksubdetail != null)
                    {
                        sl = asksubdetail(d);
                    }
                    // Each cell carries the item serialized to JSON. On tap, the dictionary handed
                    // to ac is parsed back from the cell's ClassId, and then the popup closes.
                    var c = new TornevioCell(Utils.JsonFromObject(d), new Dictionary<string, object>()
                    {
                        { "caption", Tools.DicValueString(d, capfield) },
                        { "captioncolor", txtcol },
                        { "leftmargin", 20},
                        { "rightmargin", 20},
                        { "firstletter", fl},
                        { "firstlettercolor", "cd362d"},
                        { "detail", det},
                        { "detailcolor", Tools.ColorRenlevexGrayText},
                        { "subdetails", sl},
                        { "backgroundcolor", Tools.ColorRenlevexFrame }
                    }, false, (val, item, val2) =>
                    {
                        ac(Utils.DictFromString(((TornevioCell)item).ClassId));
                        lpp.Close();
                    });
                    lpp.MainScroll.ChildAdd(c);
                }
            }
            // The empty message depends on the whole list, not on the filtered result.
            if (list.Count == 0)
            {
                lpp.MainScroll.ChildAddLabel("Список выбора пуст", "", Tools.ColorRenlevexGrayText, TextAlignment.Center);
            }
        }

        /// <summary>
        /// Returns at once if a "PopupList" popup is already open. parent.Content must be an
        /// AbsoluteLayout, because the cast would throw otherwise. A null list is treated as empty.
        /// </summary>
        public static void TornevioPopupList(ContentPage parent, string caption, List<Dictionary<string, object>> list, string keyfield, string capfield, string value, Action<Dictionary<string, object>> ac,
            Func<Dictionary<string, object>, string> askdetail = null,
            Func<Dictionary<string, object>, List<Dictionary<string, object>>> asksubdetail = null,
            Func<Dictionary<string, object>, string> askgroupname = null)
        {
            if (Tools.TornevioPopupCheck((AbsoluteLayout)parent.Content, "PopupList") == true) { return; }

            // The filter text is held in a local captured by the search handler, so each completed
            // search rebuilds the rows from the full list.
            string gFilter = "";
            if (list == null) { list = new List<Dictionary<string, object>>(); }
            TornevioPopup lpp = new TornevioPopup("PopupList", (AbsoluteLayout)parent.Content, caption, Tools.ColorRenlevexFrame, true, true, false);
            // A search field is added only for lists longer than 10 items, and filtering is
            // applied on TextCompleted.
            if (list.Count > 10)
            {
                TornevioEdit SearchEdit = new TornevioEdit(TornevioEditType.Edit, "", "", Tools.Width - 20, (i1, s1, l1) =>
                {
                    if (s1 == "TextCompleted")
                    {
                        gFilter = l1.Edit1.Text;
                        TornevioPopupListUpdate(gFilter, lpp, list, keyfield, capfield, value, ac, askdetail, asksubdetail);
                    }
                });
                SearchEdit.Edit1.Placeholder = "Поиск";
                lpp.SetTopEdit(SearchEdit);
            }
            // The scroll is initialised before the first fill; the bottom spacer is added only
            // after this initial fill.
            lpp.MainScroll.InitChildScroll();
            TornevioPopupListUpdate(gFilter, lpp, list, keyfield, capfield, value, ac, askdetail, asksubdetail, askgroupname);
            lpp.MainScroll.ChildAddSpace(20);

            lpp.Show();
        }

        /// <summary>
        /// Records the page and fires an event, then returns if a "NewRecord" popup is already
        /// open. It resets the note fields in gDic, which keeps other keys such as firmnames from
        /// earlier lookups.
        /// </summary>
        public static void NewNoteCard(ContentPage page, Action ac, string partno = null, string productid = null)
        {
            Tools.ToEvent("Tornevio_Note");
            gPage = page;
            AbsoluteLayout main = (AbsoluteLayout)page.Content;

            if (Tools.TornevioPopupCheck(main, "NewRecord")) { return; }

            if (gDic == null) { gDic = new Dictionary<string, object>(); }

            gDic["count"] = 1;
            gDic["firmname"] = "";
            gDic["firmnamecaption"] = "";
            gDic["descript"] = "";
            gDic["comment"] = "";
            gDic["ProductId"] = "";
            gDic["art"] = "";
            // With a part number, the popup is built only after the catalog reply arrives. The
            // matching item is the one whose ProductId equals productid; if none matches, the
            // fields stay empty.
            if (partno != null)
            {
                gDic["art"] = partno;
                Utils.GetUrlContent(Tools.urlroot2 + "Price/Catalogs/" + Utils.EncodeUrl(partno), st =>
                {
                    List<Dictionary<string, object>> fl = Utils.DatasetFromString(st);
                    foreach (var item in fl)
                    {
                        if (Tools.DicValueString(item, "ProductId") == productid)
                        {
                            gDic["firmname"] = Tools.DicValueString(item, "Id");
                            gDic["firmnamecaption"] = Tools.DicValueString(item, "Name");
                            gDic["descript"] = Tools.DicValueString(item, "Description");
                            gDic["ProductId"] = Tools.DicValueString(item, "ProductId");
                            break;
                        }
                    }

                    TornevioPopup lpp = new TornevioPopup("NewRecord", main, "Новая запись", null, true, true);
                    NewNoteUpdate(lpp, ac);
                    lpp.Show();
                }, Error, App.Maintoken);
                return;
            }

            {
                TornevioPopup lpp = new TornevioPopup("NewRecord", main, "Новая запись", null, true, true);
                NewNoteUpdate(lpp, ac);
                lpp.Show();
            }
        }

        /// <summary>
        /// Applies a catalog lookup reply. A non-empty result becomes the brand choices. An empty
        /// result sets the selection fields to null, and a single result is selected automatically.
        /// With several results the previous selection is kept. The form is then rebuilt.
        /// </summary>
        private static void NewNoteAskBrend(int flag, String st, TornevioPopup lpp, Action fin)
        {
            List<Dictionary<string, object>> list = Utils.DatasetFromString(st);
            gDic["firmnames"] = null;
            if (list.Count > 0)
            {
                gDic["firmnames"] = list;
            }
            else
            {
                gDic["firmname"] = null;
                gDic["descript"] = null;
                gDic["ProductId"] = null;
            }
            if (list.Count == 1)
            {
                gDic["firmname"] = Tools.DicValueString(list[0], "Id");
                gDic["firmnamecaption"] = Tools.DicValueString(list[0], "Name");
                gDic["descript"] = Tools.DicValueString(list[0], "Description");
                gDic["ProductId"] = Tools.DicValueString(list[0], "ProductId");
            }
            NewNoteUpdate(lpp, fin);

            // With flag 2, the method returns before any "selected" marks are set on the results.
            if (flag == 2) { return; }

            if (list != null && list.Count > 0)
            {
                foreach (Dictionary<string, object> d in list)
                {
                    d["selected"] = false;
                    if (Tools.DicValueString(gDic, "firmname") == Tools.DicValueString(d, "name"))
                    {
                        d["selected"] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Clears and rebuilds the whole form from gDic, which is why it runs again after each
        /// lookup. Every field's handler writes its value back to gDic.
        /// </summary>
        private static void NewNoteUpdate(TornevioPopup lpp, Action fin)
        {
            lpp.MainScroll.ChildClear();
            lpp.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Edit, "артикул", Tools.DicValueString(gDic, "art"), Tools.Width - 40, (i, a, e) =>
            {
                // The "Найти" button looks up the last art value saved by other events, and does
                // nothing when that value is empty.
                if (a == "Button")
                {
                    if (Tools.DicValueString(gDic, "art") == "") { return; }
                    Utils.GetUrlContent(Tools.urlroot2 + "Price/Catalogs/" + Utils.EncodeUrl(Tools.DicValueString(gDic, "art")), st =>
                    {
                        NewNoteAskBrend(2, st, lpp, fin);
                        lpp.Realigh();
                    }, Error, App.Maintoken);
                }
                else
                {
                    gDic["art"] = e.GetValue(1);
                }
            }, true, "Найти"), 20);
            // The brand drop list opens only once a lookup has stored firmnames. Picking a brand
            // copies four fields and enables the add button through gButton. Any other event
            // resets the text to the stored caption, so typed text is not kept.
            TornevioEdit le2 = new TornevioEdit(TornevioEditType.Combo, "бренд", Tools.DicValueString(gDic, "firmnamecaption"), Tools.Width - 40, (i, a, e) =>
            {
                if (a == "Focused")
                {
                    if (Tools.DicValue(gDic, "firmnames") != null)
                    {
                        lpp.DropListShow(e, (List<Dictionary<string, object>>)Tools.DicValue(gDic, "firmnames"), "Id", "Name", Tools.DicValueString(gDic, "firmname"), (v) =>
                        {
                            gDic["firmname"] = Tools.DicValueString(v, "Id");
                            gDic["firmnamecaption"] = Tools.DicValueString(v, "Name");
                            gDic["descript"] = Tools.DicValueString(v, "Description");
                            gDic["ProductId"] = Tools.DicValueString(v, "ProductId");
                            e.SetValue(1, Tools.DicValueString(v, "Name"));
                            gButton.SetType(TornevioButtonType.Blue);
                        });
                    }
                }
                else
                {
                    e.SetValue(1, Tools.DicValueString(gDic, "firmnamecaption"));
                }
            });
            le2.ParentTornevioPopup = lpp;
            lpp.MainScroll.ChildAdd(le2, 20);
            lpp.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Edit, "описание", Tools.DicValueString(gDic, "descript"), Tools.Width - 40, (i, a, e) =>
                 {
                     gDic["descript"] = e.GetValue(1);
                 }), 20);
            lpp.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Counter, "количество", Tools.DicValueString(gDic, "count"), Tools.Width - 40, (i, a, e) =>
            {
                gDic["count"] = e.GetValue(1);
            }), 20);
            lpp.MainScroll.ChildAdd(new TornevioEdit(TornevioEditType.Edit, "комментарий", Tools.DicValueString(gDic, "comment"), Tools.Width - 40, (i, a, e) =>
            {
                gDic["comment"] = e.GetValue(1);
            }), 20);
            lpp.MainScroll.ChildAddSpace(20);
            // The add button starts disabled unless a ProductId is already known, e.g. when it was
            // prefilled from NewNoteCard or a single lookup result.
            TornevioButtonType bt = TornevioButtonType.Disabled;
            if (Tools.DicValueString(gDic, "ProductId") != "")
            {
                bt = TornevioButtonType.Blue;
            }
            // gButton is stored in a static field so that the brand handler can enable it later.
            gButton = new TornevioButton(bt, "Добавить", Tools.Width - 40, (o, e) =>
            {
                // A part number is required. The count is converted with ToInt and the car id
                // comes from App.Car. The PUT success callback fires an event, closes the popup
                // and calls fin.
                if (Tools.DicValueString(gDic, "art") == "") { Error("Вы не указали артикул"); return; }
                string url = Tools.urlroot2 + "Notepad";
                string json = Utils.JsonFromObject(new Dictionary<string, object>
				{
					["PartNumber"] = Tools.DicValueString(gDic, "art"),
					["ProductId"] = Tools.DicValueString(gDic, "ProductId"),
					["Description"] = Tools.DicValueString(gDic, "descript"),
					["Comments"] = Tools.DicValueString(gDic, "comment"),
					["Count"] = Tools.ToInt(Tools.DicValueString(gDic, "count")),
					["CarId"] = Tools.DicValueString(App.Car, "CarId"),
					["CatalogName"] = Tools.DicValueString(gDic, "firmname")
				});
                Utils.PutUrlContent(url, s =>
                {
                    Tools.ToEvent("Tornevio_NoteAddOk");
                    lpp.Close();
                    fin();
                }, Error, json, App.Maintoken);
            });
            lpp.MainScroll.ChildAdd(gButton, 20);
            lpp.MainScroll.ChildAddSpace(20);
        }
    }
}
