/*
 * Builds a page for adding an entry to the notepad. The user enters an article number, fetches the
 * matching brands from the catalog endpoint, picks a brand and a quantity from popup pickers, adds
 * a description and a comment, and then sends the entry with a PUT request. All of this state
 * lives in gDic, which Prepare copies from the caller's dictionary. Edit cells write into gDic
 * directly, while the picker and lookup callbacks update gDic and then call RefreshTable, which
 * rebuilds every cell from it. Prepare must run before the page is used because it creates gDic
 * and builds the first table.
 */
using Common;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brinovo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NoteDialog : ContentPage
    {
        /// <summary>
        /// Working record for the new entry, keyed by art, firmname, firmnames, descript,
        /// ProductId, count, comment and CarId; it feeds both the table cells and the request body.
        /// </summary>
        Dictionary<string, object> gDic;
        public NoteDialog()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
            // The layout bounds are computed from Width and Height, so they are recomputed on
            // every size change.
            this.SizeChanged += (sender, e) => { Resize(); };

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(this.On<Xamarin.Forms.PlatformConfiguration.iOS>(),
                                                                                   Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);
        }

        private void Resize()
        {
            App.SwipeResize(this);

            App.AlignCaption(back, caption);
            // The table fills the space between the top grid and the bottom inset; with Height
            // 800, TopGrid 64 and BottomWindow 34 it is 702 high.
            AbsoluteLayout.SetLayoutBounds(searchG, new Rectangle(0, Tools.TopGrid, this.Width, (this.Height - Tools.TopGrid - Tools.BottomWindow)));
            // The button bar is 50 high plus the bottom inset and is pinned to the bottom; with
            // the same numbers its y is 716 and its height is 84.
            AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, this.Height - 50 - Tools.BottomWindow, this.Width, 50 + Tools.BottomWindow));

            App.TopMenuInit(main, this, caption);

            // The button is recreated on each resize with a width of Width minus 20, so a 375-wide
            // page gives a 355-wide button.
            App.ImageButton(main2, "btn", "Добавить в блокнот", Tools.FontMedium, new Rectangle(10, 5, this.Width - 20, 40), this.OnAddClick);
        }


        public void Prepare(Dictionary<string, object> car, byte[] pshot)
        {
            ClassId = "sect6";

            searchG.RowDeviderHide = true;
            searchG.HeaderHide = true;
            searchG.FooterHide = true;

            App.UpdateColor(main, "cap_back.png");

            App.SwipePrepare(swipeback, pshot);
            // This is a shallow copy, so editing fields does not change the caller's dictionary;
            // count starts at "1", which is the preselected picker item and the Count sent by
            // default.
            gDic = new Dictionary<string, object>(car);
            gDic["count"] = "1";

            caption.Text = "Новая запись";

            RefreshTable();
        }

        private void OnSwipe(object sender, PanUpdatedEventArgs e)
        {
            // The callback runs when App.OnSwipe decides the swipe should close the page.
            App.OnSwipe(this, sender, e, (sender2, e2) =>
            {
                App.CloseWindow(this, "");
            });
        }


        protected override void OnAppearing()
        {
            // Re-enables the page, because OnMenuClick disables it before popping.
            IsEnabled = true;

            Tools.ToLogString("NoteAppear");

            App.TopMenuInit(main, this, caption, true);
            PlatformApp.StatusBarStyle(App.ColorStatusBar);
            Tools.gLayout = main;
        }

        private void OnArtChanged(object sender, EventArgs e)
        {
            // Shared by the art, descript and comment edit cells; CellKey gives the gDic key, so
            // each entry writes its own field without rebuilding the table.
            string key = Tools.CellKey(sender);
            gDic[key] = ((REntry)sender).Text;
        }

        private void OnGoClick(object sender, EventArgs e)
        {
            // The article is URL-encoded into the path, and the reply goes to OnVariantsOk2, which
            // fills in fields but never opens the brand picker.
            var gGPartsUrl = Tools.urlroot2 + "Price/Catalogs/" + Utils.EncodeUrl(Tools.DicValueString(gDic, "art"));
            Utils.GetUrlContent(gGPartsUrl, OnVariantsOk2, Error, App.Maintoken);
        }


        private void RefreshTable()
        {
            // Clears and rebuilds both sections so every cell reflects gDic.
            searchG.Root.Clear();

            var section = new TableSection();
            section.Add(Tools.HeaderCell("Артикул"));
            section.Add(Tools.EditCell(1, "art", new Dictionary<string, object>
            {
                { "value", Tools.DicValueString(gDic, "art") },
                { "placeholder", "Артикул" },
                { "rightimage", "text_go.png" },
                { "splitter", true },
                { "textcolor", Tools.ColorRight }
            }, OnGoClick, OnArtChanged));

            searchG.Root.Add(section);

            section = new TableSection();
            section.Add(Tools.HeaderCell("Описание"));
            var brand = Tools.DicValueString(gDic, "firmname");
            int brand_type = 1;
            // An empty firmname with a brand list shows "не выбрано" as a normal row; with no list
            // it shows "нет данных" with cell type 7. AskBrend sets firmnames to null whenever a
            // lookup returns nothing.
            if (brand == "")
            {
                if (Tools.DicValue(gDic, "firmnames") != null)
                {
                    brand = "не выбрано";
                }
                else
                {
                    brand = "нет данных"; brand_type = 7;
                }
            }

            section.Add(App.NewCell(brand_type, "firmname", new Dictionary<string, object>
            {
                { "caption", "Бренд" },
                { "right", brand },
                { "splitter", true }
            }, true, true, OnRowClick));
            section.Add(App.NewCell(1, "count", new Dictionary<string, object>
            {
                { "caption", "Количество" },
                { "right", Tools.DicValueString(gDic, "count") + " шт." },
                { "splitter", true }
            }, true, true, OnRowClick));

            section.Add(Tools.EditCell(1, "descript", new Dictionary<string, object>
            {
                { "value", Tools.DicValueString(gDic, "descript") },
                { "placeholder", "Описание" },
                { "splitter", true },
                { "textcolor", Tools.ColorRight }
            }, null, OnArtChanged));

            section.Add(Tools.EditCell(1, "comment", new Dictionary<string, object>
            {
                { "value", Tools.DicValueString(gDic, "comment") },
                { "placeholder", "Комментарий" },
                { "textcolor", Tools.ColorRight }
            }, null, OnArtChanged));

            searchG.Root.Add(section);
        }

        private async void Error(string message)
        {
            // If CheckAuthorize returns true, the error dialog is not shown.
            if (await App.CheckAuthorize(main, this)) { return; }

            App.MessageDialog(this, "Ошибка", App.Message(message));
        }


        /// <summary>
        /// flag 1 comes from tapping the brand row and may open the picker; flag 2 comes from the
        /// go button and only updates the fields.
        /// </summary>
        void AskBrend(int flag, string st)
        {
            List<Dictionary<string, object>> ds = Common.Utils.DatasetFromString(st);

            // An empty result clears firmname, descript and ProductId, so a brand from an earlier
            // article is not saved with the new one.
            gDic["firmnames"] = null;
            if (ds.Count > 0)
            {
                gDic["firmnames"] = ds;
            }
            else
            {
                gDic["firmname"] = null; gDic["descript"] = null; gDic["ProductId"] = null;
            }

            // When exactly one brand matches, it is filled in without asking.
            if (ds.Count == 1)
            {
                gDic["firmname"] = Tools.DicValueString(ds[0], "Name");
                gDic["descript"] = Tools.DicValueString(ds[0], "Description");
                gDic["ProductId"] = Tools.DicValueString(ds[0], "ProductId");
            }

            RefreshTable();

            // With flag 2 and several matches, the user chooses later by tapping the brand row,
            // which fetches the list again with flag 1.
            if (flag == 2) { return; }

            if (ds != null && ds.Count > 0)
            {
                // Marks the item whose "name" equals the current firmname so the picker opens on
                // it.
                foreach (var d in ds)
                {
                    d["selected"] = false;
                    if (Tools.DicValueString(gDic, "firmname") == Tools.DicValueString(d, "name"))
                    {
                        d["selected"] = true;
                    }
                }

                Dictionary<string, object> gSearchParam = new Dictionary<string, object>();
                gSearchParam["KeyField"] = "Id";
                gSearchParam["ListField"] = "name";
                gSearchParam["ActiveField"] = "selected";
                gSearchParam["Data"] = ds;
                gSearchParam["Key"] = "Id";
                gSearchParam["Title"] = "Выбор бренда";
                App.PopupPicker(this, gSearchParam, OnFirmChange);
            }
        }

        private void OnVariantsOk(string st)
        {
            AskBrend(1, st);
        }
        private void OnVariantsOk2(string st)
        {
            AskBrend(2, st);
        }

        void OnFirmChange(string key, Dictionary<string, object> ac)
        {
            gDic["firmname"] = Tools.DicValueString(ac, "Name");
            gDic["descript"] = Tools.DicValueString(ac, "Description");
            gDic["ProductId"] = Tools.DicValueString(ac, "ProductId");
            RefreshTable();
        }

        public void OnRowClick(object sender, EventArgs e)
        {
            string key = Tools.CellKey(sender);

            // Tapping the brand row does nothing until an article is entered.
            if (key == "firmname" && Tools.DicValueString(gDic, "art") != "")
            {
                var gGPartsUrl = Tools.urlroot2 + "Price/Catalogs/" + Utils.EncodeUrl(Tools.DicValueString(gDic, "art"));
                Utils.GetUrlContent(gGPartsUrl, OnVariantsOk, Error, App.Maintoken);
            }

            if (key == "count")
            {
                List<Dictionary<string, object>> cds = new List<Dictionary<string, object>>();
                // Builds items 1 to 100, each with the same key and name; a current count of "3"
                // marks item 3 as selected, and a value outside that range selects nothing.
                for (int i = 1; i <= 100; i++)
                {
                    Dictionary<string, object> cd = new Dictionary<string, object>();
                    cd["key"] = i.ToString();
                    cd["name"] = i.ToString();
                    cd["selected"] = false;
                    if (Tools.DicValueString(gDic, "count") == i.ToString())
                    {
                        cd["selected"] = true;
                    }
                    cds.Add(cd);
                }

                Dictionary<string, object> gBrandParam = new Dictionary<string, object>();
                gBrandParam["KeyField"] = "key";
                gBrandParam["ListField"] = "name";
                gBrandParam["ActiveField"] = "selected";
                gBrandParam["Data"] = cds;
                gBrandParam["Key"] = key;
                gBrandParam["Title"] = "Выбор количества";
                App.PopupPicker(this, gBrandParam, OnCountChange);

            }
        }

        void OnCountChange(string key, Dictionary<string, object> ac)
        {
            // Stores the chosen number as a string, the same form used by the count cell and by
            // ToInt in OnAddClick.
            gDic["count"] = Tools.DicValueString(ac, "key");
            RefreshTable();
        }

        public void OnMenuClick(object sender, EventArgs e)
        {
            if (sender == back)
            {
                // Disabling the page blocks further taps while the pop is in progress; OnAppearing
                // enables it again.
                IsEnabled = false;
                this.Navigation.PopAsync();
            }
        }

        public void AddOk(string st)
        {
            Tools.ToEvent("NoteAddDialog");
            this.Navigation.PopAsync();
        }

        public void OnAddClick(object sender, EventArgs e)
        {
            // An article number is required, and the message goes through Error, so it still
            // passes the authorization check.
            if (Tools.DicValueString(gDic, "art") == "")
            {
                Error("Вы не указали артикул");
                return;
            }

            var url = Tools.urlroot2 + "Notepad";
            // Maps gDic onto the request fields: firmname becomes CatalogName, the count is
            // converted to an int, and CarId comes from the dictionary passed to Prepare.
            var body = Utils.JsonFromObject(new Dictionary<string, object>
            {
                ["PartNumber"] = Tools.DicValueString(gDic, "art"),
                ["ProductId"] = Tools.DicValueString(gDic, "ProductId"),
                ["Description"] = Tools.DicValueString(gDic, "descript"),
                ["Comments"] = Tools.DicValueString(gDic, "comment"),
                ["Count"] = Tools.ToInt(Tools.DicValueString(gDic, "count")),
                ["CarId"] = Tools.DicValueString(gDic, "CarId"),
                ["CatalogName"] = Tools.DicValueString(gDic, "firmname")
            });

            // On success AddOk raises an event and closes the page, and on failure Error shows the
            // message.
            Utils.PutUrlContent(url, AddOk, Error, body, App.Maintoken);
        }
    }
}
