/*
 * Checks a per-version, per-platform text file from the server and acts on its dictionary. A Mode
 * value can switch a design flag that is saved in app properties. A Block entry shows a dialog
 * that opens a URL and checks again. Unseen Messages are shown one per check, and News for the
 * current version are shown once, as full-screen slides on this modal page. The fin callback
 * continues the app when nothing more is shown or the fetch fails; otherwise it is handed to the
 * dialog re-check or to the slide page, which calls it after the last slide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Common;

namespace Brinovo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TornevioNews : ContentPage
	{
        /// <summary>
        /// News items, one slide each, read by the keys Color, image and Text.
        /// </summary>
        List<Dictionary<string, object>> gMds;
        bool gstarting;
        /// <summary>
        /// Continuation run once the user moves past the last slide.
        /// </summary>
        Action gFin;
		public TornevioNews (List<Dictionary<string, object>> mds, Action fin)
		{
            gFin = fin;
			InitializeComponent ();
            NavigationPage.SetHasNavigationBar(this, false);
            On<Xamarin.Forms.PlatformConfiguration.iOS>().SetModalPresentationStyle(UIModalPresentationStyle.FullScreen);
            main.BackgroundColor = Color.FromHex("FFFFFF");
            // A new list holds the items, so adding to or removing from the caller's list later
            // does not change the slide count.
            gMds = new List<Dictionary<string, object>>(mds);
        }

        public static void CheckNewVersion(ContentPage pg, Action fin)
        {
            // The Huawei test runs last and so overrides Android. For version 1.2.3 on a plain
            // Android device the file name ends in 1_2_3_android.txt.
            string ns = "_ios";
            if (Tools.isAndroid) ns = "_android";
            if (Tools.isAndroid && Tools.isHuawei) ns = "_huawei";
            Utils.GetUrlContent(Tools.ServerUrl($"https://static.example/mobile/{PlatformApp.GetVersion().Replace('.', '_')}{ns}.txt"), (st) =>
            {
                var dc = Utils.DictFromString(st);
                // Mode 1 turns the design off and Mode 2 turns it on; any other value leaves the
                // saved setting alone.
                if (Tools.DicValueInt(dc, "Mode") == 1)
                {
                    Tools.isRenlevex = false;
                    App.SwitchDesign = false;
                    App.Current.Properties["RenlevexDesign"] = false;
                    App.Current.SavePropertiesAsync();
                }
                if (Tools.DicValueInt(dc, "Mode") == 2)
                {
                    Tools.isRenlevex = true;
                    App.SwitchDesign = false;
                    App.Current.Properties["RenlevexDesign"] = true;
                    App.Current.SavePropertiesAsync();
                }
                // While the server returns a Block entry, each dismissal opens the URL and checks
                // again. On this path fin is never called, so the app cannot continue.
                if (Tools.DicValueString(dc, "Block") != "")
                {
                    var bls = Utils.DictFromString(Tools.DicValueString(dc, "Block"));
                    Tools.MessageDialog(MessageDialogType.Warning, "Требуется обновление", Tools.DicValueString(bls, "Message"), "ОК", "", delegate (bool b) 
                    {
                        PlatformApp.OpenUrl(Tools.DicValueString(bls, "Url"));
                        CheckNewVersion(pg, fin);
                    });
                }
                else
                {
                    var mds = Utils.DatasetFromString(Tools.DicValueString(dc, "Messages"));
                    // Only the first message whose Id is not yet recorded is shown. It is marked
                    // before returning, and the dialog's callback re-runs the check, so the
                    // messages come one at a time in server order.
                    foreach (var md in mds)
                    {
                        if (!App.Current.Properties.ContainsKey("MessageId_" + Tools.DicValueString(md, "Id")))
                        {
                            Tools.MessageDialog(MessageDialogType.Warning, Tools.DicValueString(md, "Caption"), Tools.DicValueString(md, "Message"), "OK", "", delegate(bool b)
                            {
                                CheckNewVersion(pg, fin);
                            });
                            App.Current.Properties["MessageId_" + Tools.DicValueString(md, "Id")] = 1;
                            App.Current.SavePropertiesAsync();
                            return;
                        }
                    }
                    // News are keyed by app version, so each version shows its news once. The key
                    // is saved before the page is pushed.
                    if (!App.Current.Properties.ContainsKey("NewsId_" + PlatformApp.GetVersion().Replace('.', '_')))
                    {
                        mds = Utils.DatasetFromString(Tools.DicValueString(dc, "News"));
                        if (mds.Count > 0)
                        {
                            App.Current.Properties["NewsId_" + PlatformApp.GetVersion().Replace('.', '_')] = 1;
                            App.Current.SavePropertiesAsync();
                            pg.Navigation.PushModalAsync(new TornevioNews(mds, fin));
                        }
                        else
                        {
                            // Empty News leave the key unset, so a later check can still show news
                            // for this version.
                            fin.Invoke();
                        }
                    }
                    else
                    {
                        fin.Invoke();
                    }
                }
            }, (st)=>
            {
                // A failed fetch still calls fin, so startup goes on without the server file.
                fin.Invoke();
            });
        }

        protected override void OnAppearing()
        {
            IsEnabled = true;
            if (gstarting) return;
            // One-based index of the slide on screen; it becomes Count + 1 once the user has
            // finished.
            int curpos = 1;
            PlatformApp.StatusBarStyle(Tools.ColorThemeDark);
            // Runs once after 200 ms, because the callback returns false. Layout needs
            // Tools.Width, which is set up here if it is still zero.
            Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                if (Tools.Width == 0) Tools.InitSystem(this);
                int i = 0;
                foreach (var md in gMds)
                {
                    i++;
                    AbsoluteLayout page = new AbsoluteLayout();
                    // The PageN ClassId lets the button handler find slides with FindByClassName.
                    page.ClassId = "Page" + i;
                    AbsoluteLayout.SetLayoutBounds(page, new Rectangle(0, 0, Tools.Width, Tools.Height));
                    if (Tools.DicValueString(md, "Color") != "") page.BackgroundColor = Color.FromHex(Tools.DicValueString(md, "Color")); 
                    Image im = new Image();
                    im.Source = Tools.ServerUrl("https://static.example/mobile/12_8/") + Tools.DicValueString(md, "image");
                    AbsoluteLayout.SetLayoutBounds(im, new Rectangle(0, 0, Tools.Width, Tools.Width));
                    page.Children.Add(im);
                    // The first slide starts on screen; the others wait one screen width to the
                    // right.
                    if (i > 1) page.TranslationX = Tools.Width;
                    main.Children.Add(page);
                    // Each '|'-separated part becomes a bulleted line. The lines start 10 below
                    // the square image, whose height equals the screen width.
                    List<string> ls = Tools.DicValueString(md, "Text").Split('|').ToList();
                    int hh = Tools.Width + 10;
                    foreach (var s in ls)
                    {
                        RLabel t = new RLabel();
                        t.FontSize = Tools.FontSmall;
                        t.Text = s;
                        t.TextColor = Color.Black;
                        // Each label is measured at its real width, and the next line goes lower
                        // by the measured height plus 10. With Width 360, the first line sits at
                        // 370; if it measures 40 high, the next sits at 420.
                        Size sz = PlatformApp.StringSize(s, "", Tools.FontSmall, Tools.Width - 60);
                        AbsoluteLayout.SetLayoutBounds(t, new Rectangle(40, hh, Tools.Width - 60, sz.Height + 5));
                        page.Children.Add(t);
                        Image im1 = new Image();
                        im1.Source = "bullet.png";
                        AbsoluteLayout.SetLayoutBounds(im1, new Rectangle(10, hh, 20, 20));
                        page.Children.Add(im1);
                        hh += (int)sz.Height + 10;
                    }
                }
                IndicatorView gIndView = new IndicatorView { Count = gMds.Count, Position = 0, IndicatorColor = Color.FromRgba(0, 0, 0, 100), SelectedIndicatorColor = Color.Black, HorizontalOptions = LayoutOptions.Center };
                TornevioButton btn = null;
                btn = new TornevioButton(TornevioButtonType.Blue, "Дальше", Tools.Width - 40, (o, e) =>
                {
                    // Ignores taps that come after the page has already closed.
                    if (curpos > gMds.Count) return;
                    curpos++;
                    gIndView.Position = curpos - 1;
                    // Moving past the last slide closes the modal page and hands control back
                    // through gFin.
                    if (curpos > gMds.Count)
                    {
                        Navigation.PopModalAsync();
                        gFin();
                        return;
                    }
                    var v1 = Utils.FindByClassName(main, "Page" + (curpos - 1));
                    var v2 = Utils.FindByClassName(main, "Page" + curpos);
                    // The current slide leaves to the left while the next one slides in from the
                    // right, both over 250 ms.
                    v1.TranslateTo(-Tools.Width, 0, 250);
                    v2.TranslateTo(0, 0, 250);
                    if (curpos == gMds.Count)
                    {
                        btn.SetCaption("Начать");
                    }
                });
                // The indicator is a 50-high strip just above the button, which sits 20 above the
                // bottom edge.
                AbsoluteLayout.SetLayoutBounds(gIndView, new Rectangle(0, Tools.Height - btn.HeightRequest - 20 - 50, Tools.Width, 50));
                main.Children.Add(gIndView);
                AbsoluteLayout.SetLayoutBounds(btn, new Rectangle(20, Tools.Height - btn.HeightRequest - 20, btn.WidthRequest, btn.HeightRequest));
                main.Children.Add(btn);
                return false;
            });
        }
    }
}
