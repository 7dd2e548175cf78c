/*
 * Builds the app's in-page popups and routes menu commands to pages. PopupPicker and PopupMenuCar
 * each draw a full-screen dimmed AbsoluteLayout over the page's root AbsoluteLayout and fade it
 * in. Each removes the overlay when a row, a tile or the cancel button is tapped, and a pick
 * passes the chosen record back through a callback. CarSelectPopup chooses between a separate
 * car-selection page and the car popup; after a pick it syncs the choice with the server and
 * App.Car, then calls its callback. StartSubPage and OpenOriginal pick the page to push from a
 * page name or the current car's settings, and OpenDescript offers either a part description or a
 * VIN-fit check.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Common;
using static Common.Tools;
using static Brinovo.config;
using static Common.PlatformApp;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using System.Linq;
using static Common.Utils;
using Xamarin.Forms.PlatformConfiguration;
using System.Net.Http;
using ZXing;
using IdentityModel.Client;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;

namespace Brinovo
{
    public partial class App : Application
    {
        /**
         * pg - страница, на которой нужно вывести popup
         * dic - описание popup
         * 1. Key: данные по заполненному полю
         * 2. KeyField : имя ключевого поля в описании данных
         * 3. Data: данные (объект типа "список словарей")
         * 4. ListField: поле данных, из которого берется значение для элемента списка
         **/
        public static void PopupPicker(ContentPage pg, Dictionary<string, object> dic, Action<string, Dictionary<string, object>> ac)
        {
            // The overlay covers the whole screen and ClassId tags it. Opacity starts at 0 so the
            // FadeTo at the end can animate it in, and the alpha of 60 (out of 255) dims the page
            // beneath.
            var ma = new AbsoluteLayout();
            ma.ClassId = "popupcal";
            ma.Opacity = 0;
            ma.BackgroundColor = Color.FromRgba(0, 0, 0, 60);
            var fr = new Frame();
            AbsoluteLayout.SetLayoutBounds(ma, new Rectangle(0, 0, Tools.Width, Tools.Height));
            // The frame is inset 20 px on each side and is 60 px taller than wide to leave room
            // for the cancel button; e.g. Width 400 and Height 800 give cww 360, chh 420 and a
            // frame at (20, 190).
            int cww = Tools.Width - 40;
            int chh = cww + 60;
            var re = new Rectangle((Tools.Width - cww) / 2, (Tools.Height - chh) / 2, cww, chh);
            AbsoluteLayout.SetLayoutBounds(fr, re);
            fr.BackgroundColor = Color.FromHex(ColorPopup);
            fr.HasShadow = true;
            ma.Children.Add(fr);
            // The page content must be an AbsoluteLayout or this cast throws; the overlay is added
            // to and removed from it.
            AbsoluteLayout main = (AbsoluteLayout)pg.Content;
            double heightop = 0;
            // A title gets a label measured to its wrapped height plus 10, and heightop moves the
            // list down and shortens it by that amount.
            if (Tools.DicValueString(dic, "title") != "")
            {
                var lc = AddLabel(ma, "caption", ColorText, FontSmall, FontAttributes.Bold);
                lc.HorizontalTextAlignment = TextAlignment.Center;
                lc.VerticalTextAlignment = TextAlignment.Center;
                lc.Text = Tools.DicValueString(dic, "title");
                Size lcsize = Common.PlatformApp.StringSize(lc.Text, "Bold", lc.FontSize, cww-6);
                AbsoluteLayout.SetLayoutBounds(lc, new Rectangle(re.X + 3, re.Y+3, cww-6, lcsize.Height+10));
                heightop = lcsize.Height + 10;

            }
            // The table hides its header, footer and row dividers and allows rows of differing
            // height.
            var grd = new RTableView();
            grd.FooterHide = true;
            grd.HeaderHide = true;
            grd.HasUnevenRows = true;
            grd.RowDeviderHide = true;
            grd.Intent = TableIntent.Data;
            var root = new TableSection();
            List<Dictionary<string, object>> ldata = new List<Dictionary<string, object>>();
            // Data must hold a List of dictionaries or the cast throws; without Data the list
            // stays empty and only the cancel button is shown.
            if (Tools.DicValue(dic, "Data") != null)
            {
                ldata = (List<Dictionary<string, object>>)dic["Data"];
            }
            foreach (var d in ldata)
            {
                // A row starts checked when its ActiveField value reads as true. In readonly mode
                // the check mark is blanked and a right margin of 45 is set instead.
                string cheked = "false";


                if (dic.ContainsKey("ActiveField") && Tools.ToBoolean(Tools.DicValueString(d, Tools.DicValueString(dic, "ActiveField"))))
                {
                    cheked = "true";
                }
                string rg = "";
                if (Tools.DicValueString(dic, "readonly") != "")
                {
                    cheked = "";
                    rg = "45";
                }
                // Each cell's key is the row serialized to JSON, so the tap handler recovers the
                // whole row from the cell rather than from ldata.
                root.Add(NewCell(1, Utils.JsonFromObject(d, false), new Dictionary<string, object>() { { "caption", Tools.DicValueString(d, Tools.DicValueString(dic, "ListField")) },
                                                { "checked", cheked },{ "backgroundcolor", ColorPopup },{ "captioncolor", ColorText },{ "subdetails", Tools.DicValue(d,"subdetails") },
                                                { "right", Tools.DicValue(d,"right") },{ "rightmargin", rg} }, false, true, new EventHandler(
                                                (object sender, EventArgs e) =>
                                                                   {
                    // Readonly lists ignore taps, and only the close button dismisses them.
                    if (Tools.DicValueString(dic, "readonly") != "")
                    {
                        return;
                    }
                    var sd = Utils.DictFromString(Tools.CellKey(sender), "", "");

                    // Walks every cell by 1-based index and rebuilds two kinds of rows in place.
                    // The row whose ActiveField is true becomes unchecked, and the row whose
                    // KeyField equals the tapped row's becomes checked.
                    for (int i = 1; i <= grd.Root[0].Count; i++)
                    {
                        var sdi = Utils.DictFromString(Tools.CellKey(grd.Root[0][i - 1]), "", "");

                        if (dic.ContainsKey("ActiveField") && Tools.ToBoolean(Tools.DicValueString(sdi, Tools.DicValueString(dic, "ActiveField"))))
                        {
                            grd.Root[0].RemoveAt(i - 1);
                            List<Dictionary<string, object>> ss = null;

                            if (Tools.DicValueString(sdi, "subdetails") != "")
                            {
                                ss = Utils.DatasetFromString(Tools.DicValueString(sdi, "subdetails"), "", "");
                            }

                            // Replacement cells are rebuilt from the stored JSON with subdetails
                            // parsed back into a dataset, and they carry no tap handler.
                            var cel = NewCell(1, Utils.JsonFromObject(sdi, false), new Dictionary<string, object>() { { "caption", Tools.DicValueString(sdi, Tools.DicValueString(dic, "ListField")) },
                                                { "checked", false },{ "backgroundcolor", ColorPopup },{ "captioncolor", ColorText } ,{ "subdetails", ss } }, false, true, null, null, null, null);

                            // RemoveAt followed by Insert at the same index keeps the row order.
                            // When the removed row was the last one, that index equals Count, so
                            // Add is used instead.
                            if (i - 1 < grd.Root[0].Count)
                            {
                                grd.Root[0].Insert(i - 1, cel);
                            }
                            else
                            {
                                grd.Root[0].Add(cel);
                            }
                        }

                        // Rows are matched by their KeyField value, so two rows sharing a key
                        // would both be marked checked.
                        if (Tools.DicValueString(sd, Tools.DicValueString(dic, "KeyField")) == Tools.DicValueString(sdi, Tools.DicValueString(dic, "KeyField")))
                        {
                            grd.Root[0].RemoveAt(i - 1);
                            List<Dictionary<string, object>> ss = null;

                            if (Tools.DicValueString(sdi, "subdetails") != "")
                            {
                                ss = Utils.DatasetFromString(Tools.DicValueString(sdi, "subdetails"), "", "");
                            }

                            var cel = NewCell(1, Utils.JsonFromObject(sdi, false), new Dictionary<string, object>() { { "caption", Tools.DicValueString(sdi, Tools.DicValueString(dic, "ListField")) },
                                                { "checked", true },{ "backgroundcolor", ColorPopup },{ "captioncolor", ColorText } ,{ "subdetails", ss } }, false, true, null, null, null, null);

                            if (i - 1 < grd.Root[0].Count)
                            {
                                grd.Root[0].Insert(i - 1, cel);
                            }
                            else
                            {
                                grd.Root[0].Add(cel);
                            }
                        }
                    }

                    // The 300 ms delay lets the new check mark show before the callback receives
                    // dic's Key and the tapped row and the overlay is removed. The timer runs once
                    // because the handler returns false.
                    Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                    {
                        ac(Tools.DicValueString(dic, "Key"), sd);
                        main.Children.Remove(ma);
                        return false;
                    });
                }), null, null, null));
            }



            grd.BackgroundColor = Color.FromHex(ColorPopup);
            grd.Root.Add(root);
            // The list is inset 3 px inside the frame below the title, and its height of cww - 6 -
            // heightop makes it end 3 px above the cancel button's strip.
            AbsoluteLayout.SetLayoutBounds(grd, new Rectangle(re.X + 3, re.Y + 3 + heightop, cww-6, cww-6-heightop));
            ma.Children.Add(grd);

            var bcl = new Button();
            bcl.BackgroundColor = Color.Transparent;
            bcl.Text = "Отменить";
            if (Tools.DicValueString(dic, "readonly") != "")
            {
                bcl.Text = "Закрыть";
            }
            bcl.TextColor = Color.FromHex(ColorRight);
            // The button is centered in a 200 px slot 60 px above the frame's bottom edge;
            // readonly mode relabels it as close.
            AbsoluteLayout.SetLayoutBounds(bcl, new Rectangle(re.Left + (cww - 200) / 2, re.Top + chh - 60, 200, 50));
            bcl.Clicked += delegate
            {
                main.Children.Remove(ma);
            };
            ma.Children.Add(bcl);

            // The overlay is added last so it sits above every other page child; the 250 ms fade
            // then reveals it.
            main.Children.Add(ma);
            ma.FadeTo(1, 250);
        }

        /**
         * pg - страница, на которой нужно вывести popup
         * ac - метод, который вызывается после выбора записи из списка
         **/
        public static void PopupMenuCar(ContentPage pg, Action<Dictionary<string, object>> ac)
        {
            // The page is re-enabled first, even when a popup is already open and the method
            // returns early.
            pg.IsEnabled = true;
            // Works on copies of the App.CarList dictionaries, so the appended entry stays out of
            // the shared list.
            List<Dictionary<string, object>> cs = new List<Dictionary<string, object>>();

            foreach (var d in App.CarList)
            {
                cs.Add(new Dictionary<string, object>(d));
            }

            int mcount = 9;
            int cscount = cs.Count;
            string cap = "";

            // With nine or more cars the popup becomes a scrolling list, and only then does the
            // add entry get a title: list cells show a caption, while the add tile relies on its
            // image.
            if (cs.Count >= mcount)
            {
                cap = "Добавить новое транспортное средство";
            }


            // The synthetic entry with CarId NEW is always last; the caller treats that id as a
            // request to add a car.
            cs.Add(new Dictionary<string, object>(){
                { "ImageUri", "text_add.png" },
                { "CarId", "NEW"},
                { "Title", cap }
            });
            cscount++;

            AbsoluteLayout main = (AbsoluteLayout)pg.Content;

            // Only one car popup may exist on the page at a time.
            if (Utils.FindByClassName(main, "popupcar") != null)
            {
                return;
            }

            RTableView grd = null;
            TableSection root = null;
            // In list mode the table holds all the entries, and cscount is fixed at 8 so the frame
            // is sized as for three tile rows.
            if (cs.Count > mcount)
            {
                grd = new RTableView();
                grd.FooterHide = true;
                grd.HeaderHide = true;
                grd.HasUnevenRows = true;
                grd.RowDeviderHide = true;
                grd.Intent = TableIntent.Data;
                grd.BackgroundColor = Color.FromHex("FFFFFF");
                cscount = mcount-1;
                grd.Root.Add(new TableSection());
                root = grd.Root[0];
            }
            var ma = new AbsoluteLayout();
            ma.ClassId = "popupcar";
            ma.Opacity = 0;
            ma.BackgroundColor = Color.FromRgba(0, 0, 0, 60);
            var fr = new Frame();

            AbsoluteLayout.SetLayoutBounds(ma, new Rectangle(0, 0, Tools.Width, Tools.Height));
            int cww = Tools.Width - 40;
            // maxside is the image side, 70% of a column width; e.g. cww 360 gives columns of 120
            // and a maxside of 84.
            var maxside = (cww / 3) * 0.7;
            // colcount is the number of tile rows, cscount divided by 3 and rounded up. E.g. 4
            // cars plus the add entry make 5 tiles, which gives 2 rows and chh = 80 + 124 × 2 =
            // 328.
            int colcount = (int)Math.Floor((decimal)cscount / 3);
            if ((cscount % 3) > 0)
            {
                colcount++;
            }
            double chh = 80 + ((maxside + 40) * colcount);

            var re = new Rectangle((Tools.Width - cww) / 2, (Tools.Height - chh) / 2, cww, chh);
            if (cs.Count > mcount)
            {
                // The list fills the frame minus a 10 px margin and the 60 px cancel strip.
                AbsoluteLayout.SetLayoutBounds(grd, new Rectangle(re.Left + 10, re.Top + 10, cww - 20, chh - 70));
            }
            AbsoluteLayout.SetLayoutBounds(fr, re);
            fr.BackgroundColor = Color.FromHex("FFFFFF");
            fr.HasShadow = true;
            ma.Children.Add(fr);

            int rowcount = 0;
            int jj = 1;

            foreach (var d in cs)
            {
                if (cs.Count > mcount)
                {
                    root.Add(NewCell(5, Utils.JsonFromObject(d, false), new Dictionary<string, object>() { { "caption", Tools.DicValueString(d, "Title") } , { "captioncolor", "000000" },
                                    { "detailcolor", "888888" },{ "detail", Tools.DicValueString(d, "VIN") },
                                    { "image", Tools.CorrectUrl(Tools.DicValueString(d, "ImageUri"), true) },
                                    { "backgroundcolor", "FFFFFF" }} ,true, true, new EventHandler(
                                    (object sender, EventArgs e) =>
                    {
                        var dd = Utils.DictFromString(Tools.CellKey(sender), "", "");
                        // Marks the chosen entry with needappear before handing it to ac.
                        dd["needappear"] = true;
                        ac(dd);
                        main.Children.Remove(ma);
                    }), null, null, null));
                }
                else
                {
                    // rowcount is the column (1 to 3) and jj is the row; after the third column
                    // the next tile wraps to column 1 of the next row.
                    rowcount++;
                    if (rowcount > 3)
                    {
                        rowcount = 1;
                        jj++;
                    }

                    // An add entry that would start a new row is moved to the middle column; e.g.
                    // with 3 cars it lands alone in column 2 of row 2.
                    if ((Tools.DicValueString(d, "CarId") == "NEW") && (rowcount == 1))
                    {
                        rowcount = 2;
                    }

                    // The tile's x advances by one column width per column, and its y by maxside +
                    // 30 per row, starting 20 px below the frame's top.
                    var lrec = new Rectangle(re.Left + (cww / 3) * (rowcount - 1), re.Top + 20 + ((jj - 1) * (maxside + 30)), (cww / 3), (maxside + 40));

                    // The add tile is moved 25 px down and drawn at 80% size. Changing maxside
                    // here affects no other tile only because this entry comes last.
                    if (Tools.DicValueString(d, "CarId") == "NEW")
                    {
                        lrec.Top += 25;
                        maxside = maxside * 0.8;
                    }

                    var loa = new Image();
                    loa.Source = Tools.CorrectUrl(Tools.DicValueString(d, "ImageUri"), true);

                    AbsoluteLayout.SetLayoutBounds(loa, new Rectangle(lrec.Left + (((cww / 3) - maxside) / 2), lrec.Top, maxside, maxside));

                    ma.Children.Add(loa);

                    var lb = new LPLabel();
                    lb.Text = Tools.DicValueString(d, "Title");
                    lb.TextColor = Color.Black;
                    lb.HorizontalTextAlignment = TextAlignment.Center;
                    lb.VerticalTextAlignment = TextAlignment.Start;
                    lb.FontSize = Tools.FontSmall2;

                    AbsoluteLayout.SetLayoutBounds(lb, new Rectangle(lrec.Left + 10, lrec.Top + maxside - 5, lrec.Width - 20, 60));

                    ma.Children.Add(lb);

                    // A transparent button over the whole tile takes the tap. It carries the entry
                    // as JSON in ClassId, and the handler parses it back.
                    var bt = new Button();
                    bt.BackgroundColor = Color.Transparent;
                    AbsoluteLayout.SetLayoutBounds(bt, lrec);
                    bt.ClassId = JsonFromObject(d, false);
                    bt.Clicked += delegate (object sender, EventArgs e)
                    {
                        // In tile mode a null ac just closes the popup.
                        if (ac != null)
                        {
                            var dd = Utils.DictFromString(((Button)sender).ClassId, "", "");
                            dd["needappear"] = true;
                            ac(dd);

                        }
                        main.Children.Remove(ma);
                    };
                    ma.Children.Add(bt);
                }
            }

            var bcl = new Button();
            bcl.BackgroundColor = Color.Transparent;
            bcl.Text = "Отменить";
            bcl.TextColor = Color.FromHex(ColorRight);
            AbsoluteLayout.SetLayoutBounds(bcl, new Rectangle(re.Left + (cww - 200) / 2, re.Top + chh - 60, 200, 50));
            bcl.Clicked += delegate
            {
                main.Children.Remove(ma);
            };

            // The list and then the cancel button are added after the frame and tiles, so they sit
            // on top.
            if (cs.Count > mcount)
            {
                ma.Children.Add(grd);
            }

            ma.Children.Add(bcl);

            main.Children.Add(ma);
            ma.FadeTo(1, 250);
        }

        public static void OpenDescript(Page pg, AbsoluteLayout main, string productid, string partno, bool isorigin)
        {
            // Non-original parts go straight to the description page, while original ones get a
            // two-item menu.
            if (!isorigin)
            {
                var pp = new Partno();
                pp.Prepare(productid, ScreenShot());
                pg.Navigation.PushAsync(pp);
                return;
            }
            var lst = new List<Dictionary<string, object>>();
            lst.Add(new Dictionary<string, object>() {
                { "caption", "Показать описание" },
                { "image", "pop_info.png" }
            });
            lst.Add(new Dictionary<string, object>() {
                { "caption", "Подойдет ли к VIN?" },
                { "image", "pop_applic.png" }
            });
            // Menu choices come back as their caption text, so these comparisons must stay
            // identical to the captions above.
            Tools.PopupMenu(main, lst, new Action<string>((mu) =>
            {
                if (mu == "Показать описание")
                {
                    var pp = new Partno();
                    pp.Prepare(productid, ScreenShot());
                    pg.Navigation.PushAsync(pp);
                }
                if (mu == "Подойдет ли к VIN?")
                {
                    // The VIN check goes through car selection with flag 2, then checks partno
                    // against the chosen car's VIN.
                    CarSelectPopup(2, (ContentPage)pg, new Action<Dictionary<string, object>>((cs) =>
                    {
                        var lx = new Laximo();
                        lx.CheckOEMForVin(partno, Tools.DicValueString(cs, "VIN"));
                    }), ScreenShot());
                }
            }));
        }

        /**
         * pg - страница, на которой нужно вывести popup
         * ac - метод, который вызывается после выбора записи из списка
         **/
        public static void CarSelectPopup(int flag, ContentPage pg, Action<Dictionary<string, object>> ac, Byte[] shot)
        {
            // regim comes from the stored carselectregim property. With regim 1, or flag 6 from
            // the garage entry, the full CarSelect page opens with the current page disabled;
            // otherwise the cars are reloaded and shown in the popup.
            int regim = 0;

            if (Xamarin.Forms.Application.Current.Properties.ContainsKey("carselectregim"))
            {
                regim = ToInt(Xamarin.Forms.Application.Current.Properties["carselectregim"].ToString());
            }

            if (regim == 1 || flag == 6)
            {
                pg.IsEnabled = false;
                var nmc = new CarSelect();
                nmc.Prepare(flag, null, ac, shot);
                pg.Navigation.PushAsync(nmc);
            }
            else
            {
                // Only the success callback of ReloadCars builds the popup; the failure callback
                // does nothing.
                ReloadCars(pg, () => {
                    PopupMenuCar(pg, new Action<Dictionary<string, object>>((dc) =>
                        {
                            // The add entry opens the new-car page instead of calling ac.
                            if (Tools.DicValueString(dc, "CarId") == "NEW")
                            {
                                StartSubPage(pg, null, "newcar");
                                return;
                            }
                            // Choosing the car that is already current skips the server round trip
                            // and calls ac directly.
                            if (App.Car != null)
                            {
                                if (Tools.DicValueString(App.Car, "CarId") == Tools.DicValueString(dc, "CarId"))
                                {
                                    if (App.Car != null)
                                    {
                                        if (ac != null)
                                        {
                                            ac(dc);
                                        }
                                    }
                                    return;
                                }
                            }

                            // Any other car needs server confirmation, and only on success is
                            // CarId saved to user settings and App.Car set. App.Car is then
                            // replaced by the server's rendered Car if the reply has one, and
                            // DefaultStrings is applied, so ac receives the final car data.
                            ServerCarSelect(dc, (dc, flg, rez) =>
                            {
                                if (flg)
                                {
                                    SaveToUserSettings("CarId", Tools.DicValueString(dc, "CarId"));
                                    App.Car = dc;

                                    if (rez != null)
                                    {
                                        if (Tools.DicValue(rez, "Car") != null)
                                        {
                                            App.Car = dc = RenderCarData((Dictionary<string, object>)Tools.DicValue(rez, "Car"));
                                        }
                                        if (Tools.DicValue(rez, "DefaultStrings") != null)
                                        {
                                            RenderStrings((Dictionary<string, object>)Tools.DicValue(rez, "DefaultStrings"));
                                        }
                                    }

                                    if (ac != null)
                                    {
                                        ac(dc);
                                    }
                                }
                            }, false, shot);
                        }));
                }, () => {
                }, false);
            }
        }

        public static void StartSubPage(Page pg, AbsoluteLayout ma, string page)
        {
            // Names longer than four characters that start with sect are main menu sections. For
            // sect1 with a stored search string, that search is reopened instead.
            if (page != null && page.Length > 4 && (page.Substring(0, 4) == "sect"))
            {
                if (page == "sect1" && App.gSearchString != null)
                {
                    var crs = new SearchResult();
                    crs.Prepare(gSearchString, null, null, null, null, null, ScreenShot());
                    ((ContentPage)pg).Navigation.PushAsync(crs);
                    return;
                }
                MainMenuClick((ContentPage)pg, ma, page, "row");
                return;
            }

            // The remaining names are compared one by one, and a null or unknown name pushes
            // nothing.
            if (page == "баланс")
            {

                    var nc = new Balance();
                   nc.Prepare(1, null, ScreenShot());
                    pg.Navigation.PushAsync(nc);
                


            }

            if (page == "каталоги")
            {
                OpenOriginal(pg);
            }

            if (page == "мой офис")
            {

                var nc = new Profile();
                nc.Prepare(3, UserDic, ScreenShot());
                pg.Navigation.PushAsync(nc);
            }

            if (page == "менеджер")
            {
                var nc = new Profile();
                nc.Prepare(2, null, ScreenShot());
                pg.Navigation.PushAsync(nc);
            }

            if (page == "гараж")
            {
                // The garage passes flag 6, which CarSelectPopup always routes to the CarSelect
                // page.
                CarSelectPopup(6, (ContentPage)pg, null, ScreenShot());
            }
            if (page == "дизайн")
            {
                var nc = new Design();
                nc.Prepare(1, ScreenShot());
                pg.Navigation.PushAsync(nc);
            }

            if (page == "новости")
            {
                var nc = new Profile();
                nc.Prepare(8, null, ScreenShot());
                pg.Navigation.PushAsync(nc);
            }

            if (page == "сообщения")
            {
                // Unread messages become display rows with the message text as caption and its
                // send date as detail, and are shown in a Search page in mode 12.
                List<Dictionary<string, object>> li = LoadMessages();

                List<Dictionary<string, object>> lr = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> lx = new List<Dictionary<string, object>>();

                foreach (var d in li)
                {
                    lr.Add(new Dictionary<string, object>(){
                        { "image", "message2.png" },
                        { "caption", Tools.DicValueString(d, "Message") },
                        { "detail", Tools.DicValueString(d, "SendedDateString")},
                        { "url", Tools.DicValueString(d, "url")}
                    });
                    lx.Add(d);
                }
                var nc = new Search();
                nc.Prepare(12, new Dictionary<string, object>() {
                        {"caption","Непрочитанные собщения" },
                        {"data", lr }
                    }, null, ScreenShot());
                pg.Navigation.PushAsync(nc);
            }


            // Unlike the other pages, the new-car page is pushed modally.
            if (page == "newcar")
            {
                var nc = new CarAdd();
                nc.Prepare(2, ScreenShot());
                pg.Navigation.PushModalAsync(nc);
            }

        }

        static void OpenOriginal(Page pg)
        {
            // Cars flagged OriginalCatApi first open ElCats with their Vin and ProducerID, and its
            // callback pushes the parts catalog once, 500 ms later. Other cars get the catalog
            // directly.
            if (Tools.ToBoolean(DicValueString(Car, "OriginalCatApi")))
            {
                var cc = new ElCats();
                cc.Prepare(4, "Каталог", new Dictionary<string, object>() { { "vin", DicValueString(Car, "Vin") }, { "producerid", DicValueString(Car, "ProducerID") } }, new Action<string>(
                    (st) =>
                    {
                        Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                        {
                            var nc = new Laximo();
                            nc.Prepare(0, "Каталог оригинальных запчастей", null, null, ScreenShot());
                            pg.Navigation.PushAsync(nc);
                            return false;
                        });
                    }), ScreenShot());
                pg.Navigation.PushAsync(cc);
                return;
            }

            var nc2 = new Laximo();
            nc2.Prepare(0, "Каталог оригинальных запчастей", null, null, ScreenShot());
            pg.Navigation.PushAsync(nc2);

        }
    }
}
