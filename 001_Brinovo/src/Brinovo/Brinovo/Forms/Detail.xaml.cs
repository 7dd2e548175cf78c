/*
 * Shows a full-screen modal form built from the "fields" list of a dictionary and returns the
 * edited dictionary through a callback. Prepare stores a copy of the dictionary and the callback,
 * then builds one table cell for each "newcell" or "editcell" field. Typing in an edit cell writes
 * the text into that field's "value" through changeText. The bottom button checks the required
 * fields, passes the dictionary to the callback and closes the page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using iOSSpecific = Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Common;

namespace Brinovo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Detail : ContentPage
	{
        Dictionary<string, object> gDic;
        Action<Dictionary<string, object>> goncommit;
        public Detail ()
		{
			InitializeComponent ();
			NavigationPage.SetHasNavigationBar(this, false);
            iOSSpecific.Page.SetModalPresentationStyle(On<iOS>(), iOSSpecific.UIModalPresentationStyle.FullScreen);
            SizeChanged += (sender, e) => { Resize(); };
		}
        void Resize()
        {
            App.SwipeResize(this);
            App.AlignCaption(back, caption);
            // The table fills the space between the top grid and the bottom bar; for example, with
            // Height 800, TopGrid 60 and BottomWindow 0 it is 800 - 60 - 50 = 690 high.
            AbsoluteLayout.SetLayoutBounds(detailG, new Rectangle(0, Tools.TopGrid, Width, Height - Tools.TopGrid - 50 - Tools.BottomWindow));
            AbsoluteLayout.SetLayoutBounds(main2, new Rectangle(0, Height - 50 - Tools.BottomWindow, Width, 50 + Tools.BottomWindow));
            App.ImageButton(main2, "btn", Tools.DicValueString(gDic, "commit"), Tools.FontMedium,
                            new Rectangle(10, 5, Width - 20, 40), new EventHandler(OnCommentAdd), true);
        }
        public void Prepare(string cap, Dictionary<string, object> dic, Action<Dictionary<string, object>> OnCommit, byte[] pshot)
        {
            App.UpdateColor(main, "cap_back.png");
            App.SwipePrepare(swipeback, pshot);
            // The copy is shallow: the "fields" list and its field dictionaries are still shared
            // with the caller's dic, so changes to "value" are visible there too.
            gDic = new Dictionary<string, object>(dic);
            goncommit = OnCommit;
            caption.Text = cap;
            detailG.Root.Clear();
			TableSection section = new TableSection();
			if (Tools.isAndroid)
			{
				section.Add(Tools.EmptyCell(1));
			}
			// "fields" must exist and hold a List<Dictionary<string, object>>, or the cast or
			// lookup throws; fields with any other "tp" get no cell.
			foreach (Dictionary<string, object> dd in (List<Dictionary<string, object>>)gDic["fields"]) {
				if (Tools.DicValueString(dd, "tp") == "newcell")
					section.Add(App.NewCell((int)Tools.DicValue(dd, "flag"), Tools.DicValueString(dd, "key"), dd, false, true));
				if (Tools.DicValueString(dd, "tp") == "editcell")
					section.Add(Tools.EditCell((int)Tools.DicValue(dd, "flag"), Tools.DicValueString(dd, "key"), dd, null,
												   changeText));
			}
            detailG.Root.Add(section);
        }
        private void OnSwipe(object sender, PanUpdatedEventArgs e)
        {
            App.OnSwipe(this, sender, e, (s, ee) =>
            {
                App.CloseWindow(this);
            });
        }
        private void changeText(object sender, TextChangedEventArgs e)
        {
            string key = Tools.CellKey(sender);
            foreach (Dictionary<string, object> dd in (List<Dictionary<string, object>>)gDic["fields"])
            {
                // Only the first field with a matching key is updated; later duplicates keep their
                // old value.
                if (Tools.DicValueString(dd, "key") == key)
                {
                    dd["value"] = ((Entry)sender).Text;
                    break;
                }
            }
        }
        void OnMenuClick(object sender, EventArgs e)
        {
            if (sender == back)
            {
                // Disabling the page blocks a second tap while it closes; OnAppearing turns it
                // back on.
                IsEnabled = false;
                Navigation.PopModalAsync();
            }   
        }
        private async void Error(string message)
        {
            // If the authorization check returns true, no error dialog is shown.
            if (await App.CheckAuthorize(main, this))
                return;
            App.MessageDialog(this, "Ошибка", App.Message(message));
        }
        void OnCommentAdd(object sender, EventArgs e)
        {
            foreach (Dictionary<string, object> d in (List<Dictionary<string, object>>)gDic["fields"])
            {
                // A field counts as required only if its "required" text is non-empty and converts
                // to true; the first empty required field, in list order, stops the commit and the
                // callback is not called.
                if (Tools.DicValueString(d, "required") != "" && Tools.ToBoolean(Tools.DicValueString(d, "required")))
                {
                    if (Tools.DicValueString(d, "value") == "")
                    {
                        Error("Поле \"" + Tools.DicValueString(d, "rusfield") + "\" не заполнено");
                        return;
                    }
                }
            }
            // The callback gets the dictionary before the page is popped.
            goncommit(gDic);
            Navigation.PopModalAsync();
        }
        protected override void OnAppearing()
        {
            IsEnabled = true;
            PlatformApp.StatusBarStyle(App.ColorStatusBar);
        }
	}
}
