/*
 * Holds a set of shared helpers: writing timestamped lines to a log dump, reading Entry values out
 * of TableView cells, keeping values in Application.Current.Properties, and showing modal popups.
 * MessageDialog and the short PopupMessage overload wrap one message into the dictionary the full
 * PopupMessage reads: "caption", "image", a "text" list of row dictionaries, and "ok"/"cancel"
 * button labels. The full PopupMessage first measures every part to get the panel height. It then
 * places the same parts top to bottom on a dimmed overlay added to the given AbsoluteLayout. When
 * a button is tapped it removes the overlay and passes the chosen label, or the typed text, to the
 * callback.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Globalization;
using Plugin.Fingerprint;
using Plugin.Fingerprint.Abstractions;
using Xamarin.Forms.Xaml;

namespace Common
{
    public partial class Tools
    {
        //--------------------------------------------------------
        public static void ToLogString(string st, bool rewrite = false)
        {
            // With rewrite set, an existing log.tmp is first renamed to log.html, and rewrite is
            // then also passed on to AddToDump for the new entry.
            if (rewrite)
                if (PlatformApp.FileExists("Document", "log.tmp"))
                    PlatformApp.FileRename("Document", "log.tmp", "log.html");
            // The timestamp always uses the ru-RU culture whatever the device culture, so every
            // entry shares one date format.
            var culture = new CultureInfo("ru-RU");
            // Each entry ends with two br tags, so the dump reads as HTML with a blank line
            // between entries.
            string log = DateTime.Now.ToString(culture) + " " + st + "<br><br>";
            PlatformApp.AddToDump("log.tmp", log, rewrite);
        }

        //--------------------------------------------------------
        string EditCellValue(TableView t, int sect, int row, int pos)
        {
            // Follows a fixed path: section index, then row index, then the pos-th child of the
            // cell's AbsoluteLayout. Any cell not shaped as ViewCell holding an AbsoluteLayout
            // holding an Entry at that position throws InvalidCastException, and bad indexes
            // throw.
            TableSection ts = t.Root[sect];
            ViewCell c = (ViewCell)ts[row];
            AbsoluteLayout m = (AbsoluteLayout)c.View;
            View v = m.Children[pos];
            Entry e = (Entry)v;
            return e.Text;
        }

        //---------------------------------------------------------
        public static Entry EditCellEntry(TableView tb, int section, string key)
        {
            TableSection ts = tb.Root[section];
            // Returns the Entry of the first cell in the section whose key matches, and null when
            // no cell matches. A matching cell is assumed to be a ViewCell.
            foreach (Cell c in ts)
            {
                if (Tools.CellKey(c) == key)
                {
                    Entry e = (Entry)Utils.FindByClassName(((ViewCell)c).View, "Entry");
                    return e;
                }
            }
            return null;
        }
        //---------------------------------------------------------
        public static string EditCellValue(TableView tb, int section, string key)
        {
            TableSection ts = tb.Root[section];
            // Same search as EditCellEntry but returns the Text. A null result means either no key
            // matched or the matched Entry's Text was null.
            foreach (Cell c in ts)
            {
                if (Tools.CellKey(c) == key)
                {
                    Entry e = (Entry)Utils.FindByClassName(((ViewCell)c).View, "Entry");
                    return e.Text;
                }
            }
            return null;
        }
        //---------------------------------------------------------
        public static bool HelpCheck(string tp)
        {
            // True as soon as the key exists, whatever value is stored. HelpCheckSave stores true
            // under the same key.
            if (Application.Current.Properties.ContainsKey(tp))
                return true;
            return false;
        }
        //---------------------------------------------------------
        public static bool HelpCheckSave(string tp)
        {
            // Stores the flag and then returns false in every case.
            Tools.ApplicationPropertySave(tp, true);
            return false;
        }
        //---------------------------------------------------------
        public static object ApplicationProperty(string key, object defvalue)
        {
            // The stored object is returned uncast, so the caller must cast it. defvalue is
            // returned only when the key is absent.
            if (Application.Current.Properties.ContainsKey(key))
                return Application.Current.Properties[key];
            else
                return defvalue;
        }
        //---------------------------------------------------------
        public static void ApplicationPropertySave(string key, object value)
        {
            Application.Current.Properties[key] = value;
            // SavePropertiesAsync is not awaited, so the method returns before the data is
            // persisted. The in-memory value is visible at once.
            Application.Current.SavePropertiesAsync();
        }
        //---------------------------------------------------------
        public static void ApplicationPropertyRemove(string key)
        {
            // The remove and the save happen only when the key exists, so removing a missing key
            // causes no write.
            if (Application.Current.Properties.ContainsKey(key))
            {
                Application.Current.Properties.Remove(key);
                Application.Current.SavePropertiesAsync();
            }
        }
        //----------------------------------------------------------------
        public static void PopupMessage(AbsoluteLayout main, string caption, string message, string image, Action<string> fin)
        {
            // A null main falls back to the current page's content. That page must be a
            // ContentPage whose Content is an AbsoluteLayout, or the casts throw.
            if (main == null)
                main = (AbsoluteLayout)((ContentPage)Tools.CurrentPage()).Content;
            // The message becomes a one-row text list, the shape the full overload reads from
            // "text".
            List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
            Dictionary<string, object> di = new Dictionary<string, object>() { { "text", message } };
            li.Add(di);
            // No ok or cancel label is passed, so the full overload falls back to a single "OK"
            // button.
            Tools.PopupMessage(main, new Dictionary<string, object>() { { "caption", caption }, { "image", image }, { "text", li } }, (st2) => fin?.Invoke(st2));
        }
        //------------------------------------------------------------------
        public static void MessageDialog(MessageDialogType type, string caption, string message, string cancel = "OK", string ok = "",Action<bool> fin=null)
        {
            // Always attaches to the current page's content, with the same ContentPage and
            // AbsoluteLayout cast rules as above.
            AbsoluteLayout main = (AbsoluteLayout)((ContentPage)Tools.CurrentPage()).Content;
            List<Dictionary<string, object>> li = new List<Dictionary<string, object>>();
            Dictionary<string, object> di = new Dictionary<string, object>() { { "text", message } };
            li.Add(di);
            // The info icon is the default; each of the following checks swaps it for Error,
            // Warning or Question.
            string image = "mnu_info.png";
            if (type == MessageDialogType.Error)
                image = "mnu_error.png";
            if (type == MessageDialogType.Warning)
                image = "mnu_warning.png";
            if (type == MessageDialogType.Question)
                image = "mnu_question.png";
            // fin gets true only when the tapped label equals ok. Example: cancel "No", ok "Yes",
            // and tapping "Yes" gives true. With the default ok "", only the cancel button "OK" is
            // shown, and "OK" != "" gives false.
            Tools.PopupMessage(main, new Dictionary<string, object>() { { "caption", caption }, { "image", image }, { "text", li }, { "cancel", cancel }, { "ok", ok } }, (st2) => fin?.Invoke(st2==ok));
        }
        //------------------------------------------------------------------
        public static void PopupMessage(AbsoluteLayout main, Dictionary<string, object> dic, Action<string> fin = null)
        {
            // When neither label is set, a lone "OK" cancel button is forced. This writes into the
            // caller's dictionary.
            if (DicValueString(dic, "ok") == "" && DicValueString(dic, "cancel") == "")
                dic["cancel"] = "OK";
            // The popup is built inside a one-shot 100 ms timer callback; the final return false
            // stops it from repeating.
            Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
            {
                // The overlay covers the whole screen, starts fully transparent and is faded in
                // after it has been added. Its ClassId names it for lookups.
                AbsoluteLayout a = new AbsoluteLayout { ClassId = "PopupMessage_Back", Opacity = 0, BackgroundColor = Color.FromRgba(0, 0, 0, 60) };
                Frame f1 = new Frame();
                f1.BackgroundColor = Color.FromHex(Tools.ColorPopup);
                AbsoluteLayout.SetLayoutBounds(a, new Rectangle(0, 0, Width, Height));
                f1.CornerRadius = 20;
                // The panel leaves a 20 px margin on each side.
                int w = Width - 40;
                double imagesize = 0;
                // w / 3 is integer division before the 0.7 factor. Example: Width 400 gives w 360,
                // then 120 * 0.7 = 84.
                if (Tools.DicValueString(dic, "image") != "")
                    imagesize = w / 3 * 0.7;
                //----------Size------------------------
                Size captionsize = new Size(0, 0);
                Size textsize = new Size(0, 0);
                // The base 80 covers the 20 px top padding plus the 60 px button band at the
                // bottom. Buttons are placed at height - 60. The image height and a 5 px gap are
                // added on top.
                double height = 80 + imagesize + 5;
                if (Tools.DicValueString(dic, "caption") != "")
                {
                    captionsize = PlatformApp.StringSize(DicValueString(dic, "caption"),"Bold", FontSmall, w - 20);
                    // Captions get at least 30 px of height, and every text and value row gets the
                    // same minimum below.
                    if (captionsize.Height < 30) captionsize.Height = 30;
                    height += captionsize.Height + 5;
                }

                // "text" must be present and be a List<Dictionary<string, object>>, or this lookup
                // and cast throw.
                List<Dictionary<string, object>> dl = (List<Dictionary<string, object>>)dic["text"];
                // First pass finds the widest "key" label. With 5 px added it becomes kw, the
                // shared column width, so every value lines up. Example: keys 60 and 85 wide give
                // kw 90.
                double maxkey = 0;
                foreach (Dictionary<string, object> d in dl)
                {
                    if (DicValueString(d, "key") != "")
                    {
                        textsize = PlatformApp.StringSize(DicValueString(d, "key"), "", FontSmall, w - 20);
                        if (maxkey < textsize.Width) maxkey = textsize.Width;
                    }
                }
                if (maxkey > 0) maxkey += 5;
                double kw = maxkey;
                // Second pass mirrors the drawing loop. Each row adds the larger of its text and
                // value heights, plus 5. maxkey is reused here as the left indent for the text.
                foreach (Dictionary<string, object> d in dl)
                {
                    textsize = new Size(0, 0);
                    if (Tools.DicValueString(d, "text") != "")
                    {
                        maxkey = 0;
                        // A row with its own icon indents the text by 35, which is the 30 px icon
                        // plus a 5 px gap, so the text is measured narrower.
                        if (Tools.DicValueString(d, "image") != "")
                        {
                            maxkey = 35;
                        }
                        textsize = PlatformApp.StringSize(DicValueString(d, "text"), "", FontSmall, w - maxkey - 20);
                        if (textsize.Height < 30) textsize.Height = 30;
                    }
                    if (Tools.DicValueString(d, "key") != "")
                    {
                        maxkey = kw;
                        Size vs = PlatformApp.StringSize(DicValueString(d, "value"), "", FontSmall, w - maxkey - 20);
                        if (vs.Height < 30) vs.Height = 30;
                        if (vs.Height > textsize.Height) textsize.Height = vs.Height;
                    }
                    height += textsize.Height + 5;
                }

                // A rating reserves 30 px only when it parses to a number above zero, the same
                // test used when drawing it.
                if (DicValueString(dic, "rating") != "" && ToDouble(DicValueString(dic, "rating")) > 0)
                    height += 30;
                // Any non-empty "askkeyboard" value adds an input row.
                if (DicValueString(dic, "askkeyboard") != "")
                    height += EntryHeight + 5;
                // Either nav flag reserves one shared 50 px row for the back and next buttons.
                if (Tools.ToBoolean(Tools.DicValueString(dic, "nextbutton")) || Tools.ToBoolean(Tools.DicValueString(dic, "backbutton")))
                    height += 50;
                //----------Frame------------------------
                Rectangle l = new Rectangle((Width - w) / 2, ((Height - height) / 2), w, height);
                AbsoluteLayout.SetLayoutBounds(f1, l);
                f1.HasShadow = true;
                a.Children.Add(f1);
                // top is the running y cursor. It must advance by the same amounts added to
                // height, or parts drift into the button band.
                double top = l.Top + 20;
                //---------Image-------------------------
                if (Tools.DicValueString(dic, "image") != "")
                {
                    Image img = new Image();
                    img.Source = Tools.DicValueString(dic, "image");
                    // The image is centred horizontally at the top padding.
                    AbsoluteLayout.SetLayoutBounds(img, new Rectangle(l.Left + (w - imagesize) / 2, l.Top + 20, imagesize, imagesize));
                    a.Children.Add(img);
                    top += imagesize + 5;
                }
                //---------Caption-------------------------
                if (Tools.DicValueString(dic, "caption") != "")
                {
                    LPLabel lab = new LPLabel();
                    lab.Text = Tools.DicValueString(dic, "caption");
                    lab.TextColor = Color.FromHex(Tools.ColorPopupText);
                    lab.FontAttributes = FontAttributes.Bold;
                    lab.HorizontalTextAlignment = TextAlignment.Center;
                    lab.VerticalTextAlignment = TextAlignment.Center;
                    lab.FontSize = FontSmall;
                    AbsoluteLayout.SetLayoutBounds(lab, new Rectangle(l.Left + 10, top, l.Width - 20, captionsize.Height));
                    a.Children.Add(lab);
                    top += captionsize.Height + 5;
                }
                //---------Rating-------------------------
                if (DicValueString(dic, "rating") != "" && ToDouble(DicValueString(dic, "rating")) > 0)
                {
                    // The rating starts 50 px left of the panel centre.
                    Tools.DrawRating(a, l.Left + w / 2 - 50, top + 5, Tools.DicValueString(dic, "rating"), 20);
                    top += 30;
                }
                //---------Text-------------------------
                foreach (Dictionary<string, object> d in dl)
                {
                    if (Tools.DicValueString(d, "text") != "")
                    {
                        // A row icon sits at the left edge. Text is centred only when the row has
                        // no icon.
                        maxkey = 0;
                        if (Tools.DicValueString(d, "image") != "")
                        {
                            Image img = new Image();
                            img.Source = Tools.DicValueString(d, "image");
                            AbsoluteLayout.SetLayoutBounds(img, new Rectangle(l.Left + 10, top, 30, 30));
                            a.Children.Add(img);
                            maxkey = 35;
                        }
                        textsize = PlatformApp.StringSize(DicValueString(d, "text"), Tools.DicValueString(d, "style"), FontSmall, w - maxkey - 20);
                        if (textsize.Height < 30) textsize.Height = 30;
                        LPLabel lbl = new LPLabel();
                        lbl.Text = Tools.DicValueString(d, "text");
                        lbl.TextColor = Color.FromHex(Tools.ColorPopupText);
                        if (maxkey == 0) lbl.HorizontalTextAlignment = TextAlignment.Center;
                        lbl.VerticalTextAlignment = TextAlignment.Center;
                        lbl.FontSize = FontSmall;
                        // A row "color" overrides the popup text colour. "Bold" and "BoldBig"
                        // styles both give bold text.
                        if (Tools.DicValueString(d, "color") != "") lbl.TextColor = Color.FromHex(Tools.DicValueString(d, "color"));
                        if (Tools.DicValueString(d, "style") == "Bold" || Tools.DicValueString(d, "style") == "BoldBig") lbl.FontAttributes = FontAttributes.Bold;
                        AbsoluteLayout.SetLayoutBounds(lbl, new Rectangle(l.Left + 10 + maxkey, top, l.Width - 20 - maxkey, textsize.Height));
                        a.Children.Add(lbl);
                    }
                    // Key/value row: the key is drawn in grey at the left and the value starts at
                    // kw. The second TextColor assignment is the one that takes effect.
                    if (Tools.DicValueString(d, "key") != "")
                    {
                        maxkey = kw;
                        textsize = PlatformApp.StringSize(DicValueString(d, "key"), "", FontSmall, w - 20);
                        LPLabel lblk = new LPLabel();
                        lblk.Text = Tools.DicValueString(d, "key");
                        lblk.TextColor = Color.FromHex(Tools.ColorPopupText);
                        lblk.FontSize = FontSmall;
                        lblk.TextColor = Color.FromHex("AAAAAA");
                        AbsoluteLayout.SetLayoutBounds(lblk, new Rectangle(l.Left + 10, top, l.Width - 20 - maxkey, textsize.Height + 5));
                        a.Children.Add(lblk);
                        textsize = PlatformApp.StringSize(DicValueString(d, "value"), "", FontSmall, w - maxkey);
                        LPLabel lbl = new LPLabel();
                        lbl.Text = Tools.DicValueString(d, "value");
                        lbl.TextColor = Color.FromHex(Tools.ColorPopupText);
                        lbl.FontSize = FontSmall;
                        AbsoluteLayout.SetLayoutBounds(lbl, new Rectangle(l.Left + 10 + maxkey, top, l.Width - 20 - maxkey, textsize.Height + 5));
                        a.Children.Add(lbl);
                    }
                    // Advances by whatever was measured last in the row: the value for key rows,
                    // the text otherwise, and 0 for rows with neither.
                    top += textsize.Height + 5;
                }
                //---------Entry-------------------------
                if (Tools.DicValueString(dic, "askkeyboard") != "")
                {
                    // ClassId "askE" is how the OK handler and the focus timer find this Entry.
                    REntry e = new REntry() { Border=false };
                    e.BackgroundColor = Color.FromHex("FBFBFB");
                    e.TextColor = Color.Black;
                    e.ClassId = "askE";
                    e.Placeholder = Tools.DicValueString(dic, "askplaceholder");
                    e.PlaceholderColor = Color.Gray;
                    // "UPPER" sets Uppercase; "phone", "email" and "number" pick a keyboard. Any
                    // other non-empty value shows the default keyboard.
                    e.Uppercase = Tools.DicValueString(dic, "askkeyboard") == "UPPER";
                    if (Tools.DicValueString(dic, "askkeyboard") == "phone")
                        e.Keyboard = Keyboard.Telephone;
                    if (Tools.DicValueString(dic, "askkeyboard") == "email")
                        e.Keyboard = Keyboard.Email;
                    if (Tools.DicValueString(dic, "askkeyboard") == "number")
                        e.Keyboard = Keyboard.Numeric;
                    if (Tools.DicValueString(dic, "asktextcolor") != "") e.TextColor = Color.FromHex(Tools.DicValueString(dic, "asktextcolor"));
                    if (Tools.DicValueString(dic, "asktextstyle").ToLower() == "bold") e.FontAttributes = FontAttributes.Bold;
                    // Only "right" and "center" change the alignment; anything else keeps the
                    // default.
                    if (Tools.DicValueString(dic, "asktextalign") == "right") e.HorizontalTextAlignment = TextAlignment.End;
                    if (Tools.DicValueString(dic, "asktextalign") == "center") e.HorizontalTextAlignment = TextAlignment.Center;
                    e.Text = Tools.DicValueString(dic, "asktext");
                    e.FontSize = FontSmall;
                    AbsoluteLayout.SetLayoutBounds(e, new Rectangle(l.Left + 10, top, l.Width - 20, EntryHeight));
                    a.Children.Add(e);
                    top += EntryHeight + 5;
                }
                //----------------BackNext_Buttons-------------------------
                if (Tools.ToBoolean(Tools.DicValueString(dic, "nextbutton")) || Tools.ToBoolean(Tools.DicValueString(dic, "backbutton")))
                {
                    // bc shifts the pair apart when both buttons show. Example: l.Width 360 puts
                    // back at Left+135 and next at Left+185, while a lone button sits at Left+160.
                    int bc = 0;
                    TapGestureRecognizer gb = new TapGestureRecognizer();
                    // One recognizer serves both images and reports the tapped image's ClassId,
                    // "NEXT" or "BACK", after removing the overlay.
                    gb.Tapped += (object sender, EventArgs e) =>
                    {
                        main.Children.Remove(a);
                        fin?.Invoke(((Image)sender).ClassId);
                    };
                    //----
                    if (Tools.ToBoolean(Tools.DicValueString(dic, "nextbutton")) && Tools.ToBoolean(Tools.DicValueString(dic, "backbutton")))
                        bc = 50;
                    if (Tools.ToBoolean(Tools.DicValueString(dic, "nextbutton")))
                    {
                        Image n = new Image();
                        n.Source = "grid_next.png";
                        n.ClassId = "NEXT";
                        n.GestureRecognizers.Add(gb);
                        AbsoluteLayout.SetLayoutBounds(n, new Rectangle(l.Left + (l.Width - 40 - bc) / 2 + bc, top, 40, 40));
                        a.Children.Add(n);
                    }
                    if (Tools.ToBoolean(Tools.DicValueString(dic, "backbutton")))
                    {
                        Image n = new Image();
                        n.Source = "grid_back.png";
                        n.ClassId = "BACK";
                        n.GestureRecognizers.Add(gb);
                        AbsoluteLayout.SetLayoutBounds(n, new Rectangle(l.Left + (l.Width - 40 - bc) / 2, top, 40, 40));
                        a.Children.Add(n);
                    }
                    top += 50;
                }
                //---------Buttons-------------------------
                if (Tools.DicValueString(dic, "ok") != "" && Tools.DicValueString(dic, "cancel") != "")
                {
                    TapGestureRecognizer gl = new TapGestureRecognizer();
                    RLabel lab = new RLabel();
                    lab.Text = Tools.DicValueString(dic, "ok");
                    lab.FontSize = FontSmall;
                    lab.TextColor = Color.FromHex(Tools.ColorRight);
                    lab.FontAttributes = FontAttributes.Bold;
                    lab.VerticalTextAlignment = TextAlignment.Center;
                    lab.HorizontalTextAlignment = TextAlignment.Center;
                    // If an input Entry exists, ok reports its text instead of the label, so
                    // callers comparing against the ok label see the typed text.
                    gl.Tapped += (object o, EventArgs e) =>
                    {
                        Entry ee = (Entry)Utils.FindByClassName(a, "askE");
                        string st = lab.Text;
                        if (ee != null)
                            st = ee.Text;
                        main.Children.Remove(a);
                        fin?.Invoke(st);
                    };
                    lab.GestureRecognizers.Add(gl);
                    AbsoluteLayout.SetLayoutBounds(lab, new Rectangle(l.Left + 10, l.Top + height - 60, (w - 20) / 2, 50));
                    a.Children.Add(lab);
                    TapGestureRecognizer c = new TapGestureRecognizer();
                    RLabel lab2 = new RLabel();
                    lab2.Text = Tools.DicValueString(dic, "cancel");
                    lab2.FontSize = FontSmall;
                    lab2.TextColor = Color.FromHex(Tools.ColorRight);
                    lab2.FontAttributes = FontAttributes.Bold;
                    lab2.VerticalTextAlignment = TextAlignment.Center;
                    lab2.HorizontalTextAlignment = TextAlignment.Center;
                    // Cancel always reports its own label, even when an input Entry exists.
                    c.Tapped += (object o, EventArgs e) =>
                    {
                        string st = lab2.Text;
                        main.Children.Remove(a);
                        fin?.Invoke(st);
                    };
                    lab2.GestureRecognizers.Add(c);
                    lab2.VerticalTextAlignment = TextAlignment.Center;
                    lab2.HorizontalTextAlignment = TextAlignment.Center;
                    AbsoluteLayout.SetLayoutBounds(lab2, new Rectangle(l.Left + 10 + (w - 20) / 2, l.Top + height - 60, (w - 20) / 2, 50));
                    a.Children.Add(lab2);
                }
                else
                {
                    // Exactly one label is set in this branch. The earlier default guarantees at
                    // least one, and two would take the branch above. This single full-width
                    // button reports its label, never the typed text.
                    string ok = Tools.DicValueString(dic, "ok");
                    if (Tools.DicValueString(dic, "cancel") != "")
                        ok = Tools.DicValueString(dic, "cancel");
                    TapGestureRecognizer g = new TapGestureRecognizer();
                    RLabel lab = new RLabel();
                    lab.Text = ok;
                    lab.FontSize = FontSmall;
                    lab.TextColor = Color.FromHex(Tools.ColorRight);
                    lab.VerticalTextAlignment = TextAlignment.Center;
                    lab.HorizontalTextAlignment = TextAlignment.Center;
                    lab.VerticalTextAlignment = TextAlignment.Center;
                    lab.HorizontalTextAlignment = TextAlignment.Center;
                    g.Tapped += (object o, EventArgs e) =>
                    {
                        string st = lab.Text;
                        main.Children.Remove(a);
                        fin?.Invoke(st);
                    };
                    lab.FontAttributes = FontAttributes.Bold;
                    lab.GestureRecognizers.Add(g);
                    AbsoluteLayout.SetLayoutBounds(lab, new Rectangle(l.Left + 10, l.Top + height - 60, (w - 20), 50));
                    a.Children.Add(lab);
                }

                // The overlay is added only after all children are in place, so it appears
                // complete as it fades in over 250 ms.
                main.Children.Add(a);
                a.FadeTo(1, 250);
                // Focus is given after 300 ms, once the fade has mostly finished. This timer also
                // runs only once.
                Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                {
                    Entry e = (Entry)Utils.FindByClassName(a, "askE");
                    if (e != null)
                        e.Focus();
                    return false;
                });
                return false;
            });
        }
        //------------------------------------------------------------------
    }
}
