/*
 * Builds modal overlays on top of an existing AbsoluteLayout: a message or question popup driven
 * by a settings dictionary, and a grid menu of icon items. Both switch to the main thread, create
 * a dimmed full-screen layer holding a centered panel, fade it in, and remove the layer when a
 * choice is tapped. The message popup first measures every part to find the panel height, then
 * places the controls using the same sizes in the same order. The menu lays its items out three
 * per row and reports the tapped item's caption.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Common
{

    public partial class Tools
    {
        #region ------------- PopupMessage (функции вывода сообщений, запроса, ожабания, логинов) -------------

        /// <summary>
        /// dic carries the settings; key names the entry in dic that holds the host AbsoluteLayout.
        /// fin receives a button caption, the typed text (two-button case with an input line), or
        /// "NEXT"/"BACK". dic["text"] must be a List&lt;Dictionary&lt;string, object&gt;&gt; of
        /// rows with keys text, image, style, color, key and value. The indexer throws
        /// KeyNotFoundException if "text" is absent, and the cast throws if it has another type.
        /// </summary>
        public static void PopupMessage(Dictionary<string, object> dic, string key, Action<string> fin)
        {
            // caption     - название
            // text        - сообщение
            // ok          - кнопка ok (Да)
            // cancel      - кнопка cancel (Нет)
            // askkeyboard - попап со строкой ввода, может быть UPPER, phone, email, number

            // nextbutton  - добавление кнопки перехода вперед
            // backbutton  - добавление кнопки перехода назад
            // image - вывод картинки

            Device.BeginInvokeOnMainThread(delegate
            {
                // The host layout the overlay is added to and later removed from; every tap
                // handler closes over it.
                AbsoluteLayout main = (AbsoluteLayout)Tools.DicValue(dic, key);

                // Full-screen dimming layer with alpha 60 of 255. It starts at opacity 0 and is
                // faded in once all children are added.
                AbsoluteLayout ma = new AbsoluteLayout
                {
                    ClassId = "PopupMessage_Back",
                    Opacity = 0,
                    BackgroundColor = Color.FromRgba(0, 0, 0, 60),
                };

                Frame bf = new Frame
                {
                    BackgroundColor = Color.FromHex(Tools.ColorPopup)
                };
                // The layer covers the whole Tools.Width by Tools.Height area.
                AbsoluteLayout.SetLayoutBounds(ma, new Rectangle(0, 0, Tools.Width, Tools.Height));

                bf.CornerRadius = 20;

                // Leaves a 20-unit margin on each side of the screen.
                int popupwidth = Tools.Width - 40;

                double ps = 0;
                if (Tools.DicValueString(dic, "image") != "")
                {
                    // Top image side is 70% of a third of the popup width; popupwidth / 3 is
                    // integer division, so a width of 400 gives 360 / 3 = 120, then 84.
                    ps = (popupwidth / 3) * 0.7;
                }

                Size sc = new Size(), s2c = new Size();
                // The base of 80 is the 20-unit top padding plus the 60 units the bottom button
                // row takes. The image size and a 5-unit gap are added, and the gap is counted
                // even when there is no image.
                double ph = 80 + ps + 5;

                // заголовок
                if (Tools.DicValueString(dic, "caption") != "")
                {
                    // Caption is measured bold within the inner width, with at least 30 units of
                    // height.
                    sc = PlatformApp.StringSize(Tools.DicValueString(dic, "caption"), "Bold", Tools.FontSmall, popupwidth - 20);
                    if (sc.Height < 30)
                        sc.Height = 30;
                    ph += sc.Height + 5;
                }

                // сообщение

                List<Dictionary<string, object>> lw = (List<Dictionary<string, object>>)dic["text"];

                // цикл расчитывает ширину таблицы
                double s1 = 0;
                // First pass over the rows finds the widest key label. That width becomes one
                // shared key column so every value starts at the same x.
                foreach (var m1 in lw)
                {
                    if (Tools.DicValueString(m1, "key") != "")
                    {
                        s2c = PlatformApp.StringSize(Tools.DicValueString(m1, "key"), "", Tools.FontSmall, popupwidth - 20);
                        if (s1 < s2c.Width)
                            s1 = s2c.Width;
                    }
                }
                // A 5-unit gap follows the key column only when at least one row has a key. Keys
                // 60 and 85 wide give kw = 90.
                if (s1 > 0)
                    s1 = s1 + 5;
                double kw = s1;

                // цикл расчитывает высоту таблицы
                foreach (var m in lw)
                {
                    // Each row's height is the larger of its text height and its value height,
                    // each at least 30, plus a 5-unit gap.
                    s2c = new Size();
                    if (Tools.DicValueString(m, "text") != "")
                    {
                        {
                            s1 = 0;
                            if (Tools.DicValueString(m, "image") != "")
                            {
                                s1 = 30 + 5;
                            }

                            // A row with its own icon loses 35 units of text width, the 30-unit
                            // icon plus a 5-unit gap.
                            s2c = PlatformApp.StringSize(Tools.DicValueString(m, "text"), "", Tools.FontSmall, popupwidth - s1 - 20);
                            if (s2c.Height < 30)
                                s2c.Height = 30;
                        }
                    }

                    // Values wrap in what is left after the key column: with popupwidth 360 and kw
                    // 90 that is 360 - 90 - 20 = 250.
                    if (Tools.DicValueString(m, "key") != "")
                    {
                        s1 = kw;
                        Size s3c = PlatformApp.StringSize(Tools.DicValueString(m, "value"), "", Tools.FontSmall, popupwidth - s1 - 20);
                        if (s3c.Height < 30)
                            s3c.Height = 30;

                        if (s3c.Height > s2c.Height)
                            s2c.Height = s3c.Height;
                    }

                    ph += s2c.Height + 5;
                }

                // A rating row is reserved only when "rating" parses to a number above zero. The
                // same test is repeated when drawing.
                if (Tools.DicValueString(dic, "rating") != "" && Tools.ToDouble(Tools.DicValueString(dic, "rating")) > 0)
                {
                    ph += 30;
                }

                // строка ввода
                if (Tools.DicValueString(dic, "askkeyboard") != "")
                {
                    // Room for the input line when askkeyboard is set to any non-empty value.
                    ph = ph + EntryHeight + 5;
                }

                // next / back buttons
                bool is_back_next_button = Tools.ToBoolean(Tools.DicValueString(dic, "nextbutton")) || Tools.ToBoolean(Tools.DicValueString(dic, "backbutton"));
                // One 50-unit row holds the next and back arrows together.
                if (is_back_next_button)
                    ph += 50;

                // Panel is centered on the screen: with Height 800 and ph 300 its top is at (800 -
                // 300) / 2 = 250.
                Rectangle rc = new Rectangle((Width - popupwidth) / 2, (Height - ph) / 2, popupwidth, ph);

                // бэкграунд
                AbsoluteLayout.SetLayoutBounds(bf, rc);
                bf.HasShadow = true;
                // The frame is added before the content so it is drawn behind it; later children
                // of an AbsoluteLayout draw on top.
                ma.Children.Add(bf);

                // начинаем заполнять лэйаут

                double top = rc.Top + 20;

                // Second pass starts here; top must advance by exactly the amounts added to ph
                // above, or content will overflow the panel.
                if (Tools.DicValueString(dic, "image") != "")
                {
                    Image im = new Image
                    {
                        Source = (ImageSource)Tools.DicValueString(dic, "image")
                    };
                    // Image is centered horizontally, 20 units below the panel top, ps by ps.
                    AbsoluteLayout.SetLayoutBounds(im, new Rectangle(rc.Left + (popupwidth - ps) / 2, rc.Top + 20, ps, ps));
                    ma.Children.Add(im);

                    top = top + ps + 5;
                }

                // заголовок
                if (Tools.DicValueString(dic, "caption") != "")
                {
                    // Caption label uses the height measured in the first pass.
                    LPLabel ll = new LPLabel
                    {
                        Text = Tools.DicValueString(dic, "caption"),
                        TextColor = Color.FromHex(Tools.ColorPopupText),
                        FontAttributes = FontAttributes.Bold,
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        FontSize = Tools.FontSmall
                    };
                    AbsoluteLayout.SetLayoutBounds(ll, new Rectangle(rc.Left + 10, top, rc.Width - 20, sc.Height));
                    ma.Children.Add(ll);

                    top = top + sc.Height + 5;
                }

                if (Tools.DicValueString(dic, "rating") != "" && Tools.ToDouble(Tools.DicValueString(dic, "rating")) > 0)
                {
                    // DrawRating gets the overlay, a point 50 units left of the panel's center,
                    // and the raw rating string; top moves by the 30 units reserved earlier.
                    Tools.DrawRating(ma, rc.Left + popupwidth / 2 - 50, top + 5, Tools.DicValueString(dic, "rating"), 20);
                    top += 30;
                }

                // сообщение
                foreach (var m in lw)
                {
                    // s2c holds the row height and is reset per row so a row without text depends
                    // only on its key/value height.
                    s2c = new Size();
                    if (Tools.DicValueString(m, "text") != "")
                    {
                        s1 = 0;
                        if (Tools.DicValueString(m, "image") != "")
                        {
                            Image im = new Image
                            {
                                Source = (ImageSource)Tools.DicValueString(m, "image")
                            };
                            // Row icon sits at the left edge as a 30-unit square, and the text
                            // shifts right by 35.
                            AbsoluteLayout.SetLayoutBounds(im, new Rectangle(rc.Left + 10, top, 30, 30));
                            ma.Children.Add(im);
                            s1 = 30 + 5;
                        }

                        // This pass measures with the row's own style, which also controls bold
                        // for "Bold" and "BoldBig".
                        s2c = PlatformApp.StringSize(Tools.DicValueString(m, "text"), Tools.DicValueString(m, "style"), Tools.FontSmall, popupwidth - s1 - 20);
                        if (s2c.Height < 30)
                            s2c.Height = 30;

                        LPLabel ll = new LPLabel
                        {
                            Text = Tools.DicValueString(m, "text"),
                            TextColor = Color.FromHex(Tools.ColorPopupText),
                            HorizontalTextAlignment = TextAlignment.Center,
                            VerticalTextAlignment = TextAlignment.Center,
                            FontSize = Tools.FontSmall
                        };
                        // Optional per-row hex color replaces the default popup text color.
                        if (Tools.DicValueString(m, "color") != "")
                            ll.TextColor = Color.FromHex(Tools.DicValueString(m, "color"));
                        if (Tools.DicValueString(m, "style") == "Bold" || Tools.DicValueString(m, "style") == "BoldBig")
                            ll.FontAttributes = FontAttributes.Bold;

                        AbsoluteLayout.SetLayoutBounds(ll, new Rectangle(rc.Left + 10 + s1, top, rc.Width - 20 - s1, s2c.Height));
                        ma.Children.Add(ll);
                    }

                    // s1 now switches from the icon offset to the shared key column width.
                    if (Tools.DicValueString(m, "key") != "")
                    {
                        s1 = kw;
                        Size s3c = PlatformApp.StringSize(Tools.DicValueString(m, "key"), "", Tools.FontSmall, popupwidth - 20);

                        LPLabel ll = new LPLabel
                        {
                            Text = Tools.DicValueString(m, "key"),
                            TextColor = Color.FromHex(Tools.ColorPopupText),
                            FontSize = Tools.FontSmall
                        };
                        // Key labels are always grey; this replaces the color set in the
                        // initializer.
                        ll.TextColor = Color.FromHex("AAAAAA");
                        // Key label starts at the left inner edge, and its width is the inner
                        // width minus the key column.
                        AbsoluteLayout.SetLayoutBounds(ll, new Rectangle(rc.Left + 10, top, rc.Width - 20 - s1, s3c.Height + 5));

                        ma.Children.Add(ll);

                        // Height for the value label itself is measured at popupwidth - s1, which
                        // is 20 units wider than the measurement that sets the row height below.
                        s3c = PlatformApp.StringSize(Tools.DicValueString(m, "value"), "", Tools.FontSmall, popupwidth - s1);

                        LPLabel ll2 = new LPLabel
                        {
                            Text = Tools.DicValueString(m, "value"),
                            TextColor = Color.FromHex(Tools.ColorPopupText),
                            FontSize = Tools.FontSmall
                        };
                        AbsoluteLayout.SetLayoutBounds(ll2, new Rectangle(rc.Left + 10 + s1, top, rc.Width - 20 - s1, s3c.Height + 5));
                        ma.Children.Add(ll2);

                        // Row height uses the same width and 30-unit minimum as the first pass, so
                        // top advances by the amount ph reserved.
                        Size rh = PlatformApp.StringSize(Tools.DicValueString(m, "value"), "", Tools.FontSmall, popupwidth - s1 - 20);
                        if (rh.Height < 30)
                            rh.Height = 30;
                        if (rh.Height > s2c.Height)
                            s2c.Height = rh.Height;
                    }
                    top = top + s2c.Height + 5;
                }

                // строка ввода
                if (Tools.DicValueString(dic, "askkeyboard") != "")
                {
                    // ClassId "askE" is how the ok handler and the focus timer later find this
                    // entry inside the overlay.
                    REntry e11 = new REntry
                    {
                        Border = false,
                        BackgroundColor = Color.FromHex("FBFBFB"),
                        TextColor = Color.Black,
                        ClassId = "askE"
                    };

                    e11.Placeholder = Tools.DicValueString(dic, "askplaceholder");
                    e11.PlaceholderColor = Color.Gray;
                    // "UPPER" turns on Uppercase; "phone", "email" and "number" pick the keyboard;
                    // any other non-empty value shows a default entry.
                    e11.Uppercase = Tools.DicValueString(dic, "askkeyboard") == "UPPER";
                    if (Tools.DicValueString(dic, "askkeyboard") == "phone")
                        e11.Keyboard = Keyboard.Telephone;
                    if (Tools.DicValueString(dic, "askkeyboard") == "email")
                        e11.Keyboard = Keyboard.Email;
                    if (Tools.DicValueString(dic, "askkeyboard") == "number")
                        e11.Keyboard = Keyboard.Numeric;
                    if (Tools.DicValueString(dic, "asktextcolor") != "")
                        e11.TextColor = Color.FromHex(Tools.DicValueString(dic, "asktextcolor"));
                    // Only the style value is compared case-insensitively; the align and keyboard
                    // values must match exactly.
                    if (Tools.DicValueString(dic, "asktextstyle").ToLower() == "bold")
                        e11.FontAttributes = FontAttributes.Bold;
                    if (Tools.DicValueString(dic, "asktextalign") == "right")
                        e11.HorizontalTextAlignment = TextAlignment.End;
                    if (Tools.DicValueString(dic, "asktextalign") == "center")
                        e11.HorizontalTextAlignment = TextAlignment.Center;

                    e11.Text = Tools.DicValueString(dic, "asktext");
                    e11.FontSize = Tools.FontSmall;
                    AbsoluteLayout.SetLayoutBounds(e11, new Rectangle(rc.Left + 10, top, rc.Width - 20, EntryHeight));
                    ma.Children.Add(e11);
                    top = top + EntryHeight + 5;
                }

                // next/back buttons
                if (is_back_next_button)
                {
                    // When both arrows are shown, xm moves the next arrow 50 units right of the
                    // back arrow.
                    int xm = 0;

                    TapGestureRecognizer t = new TapGestureRecognizer();
                    // One recognizer serves both arrows. The sender's ClassId, "NEXT" or "BACK",
                    // tells fin which one was tapped, and the overlay is removed first.
                    t.Tapped += delegate (object sender, EventArgs e) {
                        main.Children.Remove(ma);
                        fin?.Invoke(((Image)sender).ClassId);
                    };

                    if (Tools.ToBoolean(Tools.DicValueString(dic, "nextbutton")) && Tools.ToBoolean(Tools.DicValueString(dic, "backbutton")))
                    {
                        xm = 50;
                    }

                    if (Tools.ToBoolean(Tools.DicValueString(dic, "nextbutton")))
                    {
                        Image im = new Image
                        {
                            Source = "grid_next.png",
                            ClassId = "NEXT"
                        };
                        im.GestureRecognizers.Add(t);
                        // With rc.Width 360 and both arrows, back sits at 135 and next at 185,
                        // leaving a 10-unit gap; a lone arrow sits at (360 - 40) / 2 = 160.
                        AbsoluteLayout.SetLayoutBounds(im, new Rectangle(rc.Left + (rc.Width - 40 - xm) / 2 + xm, top, 40, 40));
                        ma.Children.Add(im);
                    }

                    if (Tools.ToBoolean(Tools.DicValueString(dic, "backbutton")))
                    {
                        Image im = new Image
                        {
                            Source = "grid_back.png",
                            ClassId = "BACK"
                        };
                        im.GestureRecognizers.Add(t);
                        AbsoluteLayout.SetLayoutBounds(im, new Rectangle(rc.Left + (rc.Width - 40 - xm) / 2, top, 40, 40));
                        ma.Children.Add(im);
                    }

                    top += 50;
                }

                // кнопки ok - cancel

                if (Tools.DicValueString(dic, "ok") != "" && Tools.DicValueString(dic, "cancel") != "")
                {
                    // ok

                    TapGestureRecognizer tc = new TapGestureRecognizer();
                    // Two-button case: ok takes the left half of the bottom row, cancel the right.
                    RLabel okcb = new RLabel
                    {
                        Text = Tools.DicValueString(dic, "ok"),
                        FontSize = Tools.FontSmall,
                        TextColor = Color.FromHex(Tools.ColorRight),
                        FontAttributes = FontAttributes.Bold,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Center
                    };
                    // If an input line exists, fin gets the typed text instead of the ok caption.
                    // Otherwise it gets the caption.
                    tc.Tapped += (object o, EventArgs e) =>
                    {
                        Entry aske = (Entry)Utils.FindByClassName(ma, "askE");
                        string ks = okcb.Text;
                        if (aske != null)
                            ks = aske.Text;
                        main.Children.Remove(ma);
                        fin?.Invoke(ks);
                    };
                    okcb.GestureRecognizers.Add(tc);
                    // Buttons sit in the 60 units reserved at the bottom of ph; each half is
                    // (popupwidth - 20) / 2, e.g. 170 for a width of 360.
                    AbsoluteLayout.SetLayoutBounds(okcb, new Rectangle(rc.Left + 10, rc.Top + ph - 60, ((popupwidth - 20) / 2), 50));
                    ma.Children.Add(okcb);

                    // cancel

                    TapGestureRecognizer tc2 = new TapGestureRecognizer();
                    RLabel cancelcb = new RLabel
                    {
                        Text = Tools.DicValueString(dic, "cancel"),
                        FontSize = Tools.FontSmall,
                        TextColor = Color.FromHex(Tools.ColorRight),
                        FontAttributes = FontAttributes.Bold,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Center,
                    };
                    // Cancel always reports its own caption and ignores any typed text.
                    tc2.Tapped += (object o, EventArgs e) =>
                    {
                        string ks = cancelcb.Text;
                        main.Children.Remove(ma);
                        fin?.Invoke(ks);
                    };
                    cancelcb.GestureRecognizers.Add(tc2);
                    cancelcb.VerticalTextAlignment = TextAlignment.Center;
                    cancelcb.HorizontalTextAlignment = TextAlignment.Center;
                    AbsoluteLayout.SetLayoutBounds(cancelcb, new Rectangle(rc.Left + 10 + ((popupwidth - 20) / 2), rc.Top + ph - 60, ((popupwidth - 20) / 2), 50));
                    ma.Children.Add(cancelcb);
                }
                else
                {
                    // Single-button case: the caption is cancel's text when given, otherwise ok's,
                    // which can be empty.
                    string cap = Tools.DicValueString(dic, "ok");
                    if (Tools.DicValueString(dic, "cancel") != "")
                        cap = Tools.DicValueString(dic, "cancel");

                    TapGestureRecognizer tc = new TapGestureRecognizer();
                    RLabel ccb = new RLabel
                    {
                        Text = cap,
                        FontSize = Tools.FontSmall,
                        TextColor = Color.FromHex(Tools.ColorRight),
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalTextAlignment = TextAlignment.Center
                    };
                    // Only the button caption reaches fin here, even when the popup has an input
                    // line.
                    tc.Tapped += (object o, EventArgs e) =>
                    {
                        string ks = ccb.Text;
                        main.Children.Remove(ma);
                        if (fin != null)
                            fin(ks);
                    };
                    ccb.FontAttributes = FontAttributes.Bold;
                    ccb.GestureRecognizers.Add(tc);
                    // The single button spans the full inner width at the same bottom position as
                    // the pair.
                    AbsoluteLayout.SetLayoutBounds(ccb, new Rectangle(rc.Left + 10, rc.Top + ph - 60, (popupwidth - 20), 50));
                    ma.Children.Add(ccb);
                }

                // The overlay joins the host only after every child is built, then fades in over
                // 250 ms.
                main.Children.Add(ma);
                ma.FadeTo(1, 250);

                // After 300 ms, when the fade is done, the entry gets focus; returning false makes
                // the timer fire once.
                Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
                {
                    Entry aske = (Entry)Utils.FindByClassName(ma, "askE");
                    if (aske != null)
                        aske.Focus();

                    return false;
                });
            });
        }

        /// <summary>
        /// Shows a grid of menu items, each with "image" and "caption", in the current page's
        /// "hLayout". A tap calls al with the item's caption and then removes the overlay.
        /// "Отменить" removes it without calling al. The short delay first lets the caller's
        /// current work finish before the UI is built.
        /// </summary>
        public static async void PopupMenu(List<Dictionary<string, object>> mnu, Action<string> al)
        {
            await System.Threading.Tasks.Task.Delay(100);

            Xamarin.Forms.Device.BeginInvokeOnMainThread(delegate
            {
                // расчитываем количество по 3 иконки и высоту

                AbsoluteLayout main = Tools.CurrentPage().FindByName<AbsoluteLayout>("hLayout");

                AbsoluteLayout ma = new AbsoluteLayout
                {
                    Opacity = 0,
                    BackgroundColor = Color.FromRgba(0, 0, 0, 60)
                };

                Frame bf = new Frame();
                AbsoluteLayout.SetLayoutBounds(ma, new Rectangle(0, 0, Width, Height));

                int ww = Tools.Width - 40;

                // summ1 is the column width and summ2 the icon area, both from integer thirds: ww
                // 360 gives 120 and 84.
                int summ1 = ww / 3;
                double summ2 = (ww / 3) * 0.7;

                // Row count is the item count divided by three, rounded up: 7 items give 2 + 1 = 3
                // rows.
                int cc = mnu.Count / 3;
                if (mnu.Count % 3 > 0)
                    cc++;

                // 80 units cover top padding and the cancel button. Each row reserves summ2 + 40,
                // so 3 rows at ww 360 give 80 + 124 * 3 = 452.
                double poph = 80 + (summ2 + 40) * cc;
                Rectangle rc = new Rectangle((Width - ww) / 2, (Height - poph) / 2, ww, poph);

                AbsoluteLayout.SetLayoutBounds(bf, rc);

                bf.BackgroundColor = Color.FromHex("FFFFFF");
                bf.HasShadow = true;

                ma.Children.Add(bf);

                // sx is the 1-based column and sy the 1-based row. sx is increased before use and
                // wraps to 1 after 3, which moves to the next row.
                int sx = 0;
                int sy = 1;

                // цикл выводящий ярлыки пунктов меню
                foreach (var m in mnu)
                {
                    sx++;
                    if (sx > 3)
                    {
                        sx = 1;
                        sy++;
                    }

                    // Cell for the current item: columns are summ1 wide, rows step down by summ2 +
                    // 30 from 20 below the panel top, and each cell is summ2 + 40 tall.
                    Rectangle r = new Rectangle(rc.Left + (summ1 * (sx - 1)), rc.Top + 20 + (sy - 1) * (summ2 + 30), (ww / 3), summ2 + 40);

                    Image ima = new Image
                    {
                        Source = (ImageSource)Tools.DicValueString(m, "image")
                    };
                    // Icon is summ2 - 10 square, centered in the column: (120 - 84 + 10) / 2 = 23
                    // offset for a 74-unit icon.
                    AbsoluteLayout.SetLayoutBounds(ima, new Rectangle(r.Left + (summ1 - summ2 + 10) / 2, r.Top + 5, (summ2 - 10), (summ2 - 10)));

                    ma.Children.Add(ima);

                    LPLabel la = new LPLabel
                    {
                        Text = Tools.DicValueString(m, "caption"),
                        TextColor = Color.Black,
                        HorizontalTextAlignment = TextAlignment.Center,
                        FontSize = Tools.FontSmall2
                    };
                    // Caption sits under the icon area, inset 10 units on each side, with room for
                    // two lines of 40 units total.
                    AbsoluteLayout.SetLayoutBounds(la, new Rectangle(r.Left + 10, r.Top + summ2 + 5, r.Width - 20, 40));

                    ma.Children.Add(la);

                    // A transparent button over the whole cell catches taps. It is added after the
                    // icon and label so it stays on top of them.
                    Button bn = new Button
                    {
                        BackgroundColor = Color.Transparent,
                    };
                    AbsoluteLayout.SetLayoutBounds(bn, r);
                    // The caption doubles as the item's identifier, so items with the same caption
                    // report the same value.
                    bn.ClassId = Tools.DicValueString(m, "caption");
                    bn.Clicked += delegate (object sender, EventArgs e)
                    {
                        al(((Button)sender).ClassId);
                        main.Children.Remove(ma);
                    };

                    ma.Children.Add(bn);
                }

                Button e = new Button
                {
                    BackgroundColor = Color.Transparent,
                    Text = "Отменить",
                    TextColor = Color.FromHex(Tools.ColorRight),
                    FontSize = Tools.FontMedium
                };
                // Cancel button is 200 wide, centered, in the bottom 60 units of the panel.
                AbsoluteLayout.SetLayoutBounds(e, new Rectangle(rc.Left + ((ww - 200) / 2), rc.Top + poph - 60, 200, 50));
                e.Clicked += delegate (object sender, EventArgs args)
                {
                    main.Children.Remove(ma);
                };
                ma.Children.Add(e);

                // Added to the host after all items, then faded in over 250 ms like the message
                // popup.
                main.Children.Add(ma);
                ma.FadeTo(1, 250);
            });
        }
        #endregion
    }
}
