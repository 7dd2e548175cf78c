/*
 * Builds Xamarin.Forms list cells and tile views from string-keyed dictionaries. It also holds
 * small helpers for telemetry, timing logs, speech text, star ratings and a short-lived overlay.
 * ExCellDouble, ExCellScroll and ExCellScrollSource lay tiles out in a row, and ExCellItem builds
 * each tile. ExCellItem reads keys such as type, caption, detail, image and price, plus their
 * style, align and color variants, and stores the dictionary as JSON in the tile's ClassId so its
 * tap handler can rebuild it. ExCell wraps the layout returned by ExCellSource in a ViewCell and
 * adds context actions on iOS. All methods read shared static values of the class, such as Width,
 * Height, the font sizes and the colour constants.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using Xamarin.Forms;
using System.Linq;

namespace Common
{
    public partial class Tools
    {
        // Создает строку стандартного списка. clc - событие нажатия на строку, con - событие проверки возможности нажатия (если он передан, и он возвращает false, то нажатие не происходит)
        // del - событие на удаление, если оно передано, то в строке выводится кнопка удаления. Также поддерживается свайп на удаление в ios
        // cnt - событие на отрисовку картинки. Если оно не передано, выводится composit.key. next выводит стрелку справа (когда это false, то clc можно не передавать)
        // other - событие на вызов контекстного меню othercaption в ios. Если оно не передано, контекстное меню не отображается
        public static ViewCell ExCell(string key, Dictionary<string, object> field, bool next = false, EventHandler clc = null, EventHandler del = null, EventHandler cnt = null, Action<object, string> other = null)
        {
            // h is filled by ExCellSource with the row height; it becomes the cell height at the
            // end, so the cell matches the layout it holds.
            double h = 0;
            AbsoluteLayout al = ExCellSource(key, field, next, clc, del, cnt, other, out h);
            ViewCell vi = new ViewCell();
            vi.View = al;
            // The extra context action is built only on iOS, and only when othercaption is
            // non-empty and an other handler was passed; otherwise the cell has no such menu item.
            if ((DicValueString(field, "othercaption") != "") && (other != null) && (isIOS))
            {
                MenuItem mi = new MenuItem();
                mi.Clicked += (o, e) =>
                {
                    // The handler gets the MenuItem as sender and the fixed tag OTHERCAPTION, so
                    // one Action can tell this item apart from other calls; the row id is
                    // reachable through the sender's CommandParameter.
                    other.Invoke(o, "OTHERCAPTION");
                };
                mi.Text = DicValueString(field, "othercaption");
                mi.IsDestructive = false;
                // The command parameter falls back to the row key when otherkey gives an empty
                // string; for example, no otherkey and key "42" give "42".
                mi.CommandParameter = DicValueString(field, "otherkey");
                if (mi.CommandParameter.ToString() == "") mi.CommandParameter = key;
                vi.ContextActions.Add(mi);
            };
            // Delete is offered as an iOS context action only when del is set and no rightbutton
            // value is given, so a row with a right button gets no delete item here.
            if ((del != null) && ((DicValueString(field, "rightbutton") == "")) && (isIOS))
            {
                MenuItem mi = new MenuItem();
                mi.Clicked += del;
                mi.Text = "Удалить";
                mi.IsDestructive = true;
                // As above, delkey is used when non-empty and the row key otherwise, so the delete
                // handler can find the row from the sender.
                mi.CommandParameter = DicValueString(field, "delkey");
                if (mi.CommandParameter.ToString() == "") mi.CommandParameter = key;
                vi.ContextActions.Add(mi);
            };
            vi.Height = h;
            return vi;
        }

        /// <summary>
        /// Places the data tiles side by side in one cell of the given height. Each tile takes the
        /// screen Width divided by count and the full cell height.
        /// </summary>
        public static ViewCell ExCellDouble(int height, int count, List<Dictionary<string, object>> data, Action<Dictionary<string, object>> click)
        {
            ViewCell vi = new ViewCell();
            AbsoluteLayout al = new AbsoluteLayout();
            al.BackgroundColor = Color.FromHex(ColorBackground);
            AbsoluteLayout.SetLayoutBounds(al, new Rectangle(0, 0, Width, height));
            // Integer division: Width 360 with count 2 gives 180, so the tiles sit at x 0 and 180;
            // Width 361 also gives 180. count must not be zero.
            int itemwidth = Width / count;
            // The loop is 1-based, so item i goes to x (i-1)*itemwidth and data[i-1] is its
            // dictionary.
            for (int i = 1; i <= data.Count; i++)
            {
                var a = ExCellItem(itemwidth, height, data[i - 1], click);
                AbsoluteLayout.SetLayoutBounds(a, new Rectangle((i - 1) * (itemwidth), 0, itemwidth, height));
                al.Children.Add(a);
            };
            vi.View = al;
            vi.Height = height;
            return vi;
        }

        /// <summary>
        /// Builds one tile whose look depends on type. CATALOG and ITEM get a rounded shadow frame;
        /// ITEM adds a rating, a discount badge and a price block; VIN gets a small square image
        /// and a button; RECLAMA shows only the image. The layout is worked out from the outside
        /// in: border gives the outer inset, rec is the content area, captionheight is reserved at
        /// the bottom and the image fills the rest.
        /// </summary>
        public static AbsoluteLayout ExCellItem(double width, double height, Dictionary<string, object> dic, Action<Dictionary<string, object>> click)
        {
            // A width below 10 is replaced by 300, so the insets taken off below still leave room
            // for the content.
            if (width < 10) width = 300;
            string type = DicValueString(dic, "type");
            int border = ToInt(DicValueString(dic, "border"));
            // CATALOG and VIN add 2.5% of the screen Width to the border; with Width 400 and
            // border 0 the inset is 10 on every side.
            if ((type == "CATALOG") || (type == "VIN"))
            {
                border = border + (int)(Width * 0.025);
            };
            if (type == "ITEM")
            {
                border = border + 5;
            };
            // bound is the tile area inside the border; for width 200, height 300 and border 10 it
            // is (10, 10, 180, 280).
            Rectangle bound = new Rectangle(border, border, width - border * 2, height - border * 2);
            var rec = new Rectangle(border, border, width - border * 2, height - border * 2);
            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += (sender, e) =>
            {
                //dic здесь заменяется на то что было внутри текущего AbsoluteLayout - в частности, catalog
                string res = "";
                // The tapped layout's ClassId holds the JSON written below, so the callback gets a
                // dictionary parsed from that string, not the dic object itself; a sender of any
                // other type passes an empty string to the parser.
                if (sender is AbsoluteLayout) res = ((AbsoluteLayout)sender).ClassId;
                click(Utils.DictFromString(res, "", ""));
            };
            AbsoluteLayout al = new AbsoluteLayout();
            // The dictionary is serialized onto the layout so that the tap handler above can read
            // it back from the sender.
            al.ClassId = Utils.JsonFromObject(dic, false);
            al.GestureRecognizers.Add(tap);
            al.WidthRequest = width;
            al.HeightRequest = height;

            if ((type == "CATALOG") || (type == "ITEM"))
            {
                ShadowFrame fr = new ShadowFrame();
                // The frame reaches ShadowBorderFor (8) beyond bound on every side, so the shadow
                // is drawn outside the tile area.
                fr.ShadowBorderFor = 8;
                fr.BackgroundColor = ColorRenlevexBackground;
                fr.ShadowColor = Utils.ColorDarker("FFFFFF", 10);
                fr.ShadowOffsetX = 0;
                fr.ShadowOffsetY = 0;
                fr.HasShadow = false;
                fr.ShadowRadius = 8;
                // The corner radius grows with the tile: a width of 200 gives a radius of 20.
                fr.CornerRadius = (float)(width * 0.1);
                AbsoluteLayout.SetLayoutBounds(fr, new Rectangle(bound.X - fr.ShadowBorderFor, bound.Y - fr.ShadowBorderFor, bound.Width + fr.ShadowBorderFor * 2, bound.Height + fr.ShadowBorderFor * 2));
                al.Children.Add(fr);
                // Content sits a further 2*border inside bound; for bound (10, 10, 180, 280) and
                // border 10, rec becomes (30, 30, 140, 240).
                rec = new Rectangle(bound.Left + border * 2, bound.Top + border * 2, bound.Width - border * 4, bound.Height - border * 4);
            };
            if (type == "VIN")
            {
                // VIN tiles inset the content by one more border inside bound, with no frame.
                rec = new Rectangle(bound.Left + border, bound.Top + border, bound.Width - border * 2, bound.Height - border * 2);
            }
            // Caption space is the height of two lines in the caption style at rec width, or three
            // lines for ITEM, whatever the real text is. So every tile of one type reserves the
            // same height.
            Size s = PlatformApp.StringSize("1\r\n1", DicValueString(dic, "captionstyle"), lFontSmall, rec.Width);
            if (type == "ITEM")
            {
                s = PlatformApp.StringSize("1\r\n1\r\n1", DicValueString(dic, "captionstyle"), lFontSmall, rec.Width);
            }
            double captionheight = s.Height;
            if (type == "RECLAMA")
            {
                // RECLAMA reserves no caption space, so its image fills the whole content area and
                // the caption loop below is skipped.
                captionheight = 0;
            };
            if (type == "ITEM")
            {
                if (DicValueString(dic, "rating") != "")
                {
                    Image im = new Image();
                    im.Source = "renlevex_star_f.png";
                    // The star is 20 by 20 at the top-left of rec, and the rating text starts just
                    // to its right, taking half the bound width minus the star.
                    AbsoluteLayout.SetLayoutBounds(im, new Rectangle(rec.Left, rec.Top, 20, 20));
                    al.Children.Add(im);

                    RLabel ratinglabel = new RLabel();
                    ratinglabel.Text = DicValueString(dic, "rating");
                    ratinglabel.HorizontalTextAlignment = TextAlignment.Start;
                    ratinglabel.VerticalTextAlignment = TextAlignment.Center;
                    ratinglabel.TextColor = Color.Black;
                    ratinglabel.FontSize = lFontSmall;
                    AbsoluteLayout.SetLayoutBounds(ratinglabel, new Rectangle(rec.Left + 20, rec.Top, bound.Width / 2 - 20, 20));
                    ratinglabel.IsEnabled = false;
                    al.Children.Add(ratinglabel);
                }
                if (DicValueString(dic, "discount") != "")
                {
                    Frame frameiz = new Frame();
                    frameiz.CornerRadius = 20f;
                    // The badge is pinned to the tile's top-right corner at 60 by 35, measured
                    // from width rather than rec, so it ignores the border insets; the label below
                    // uses the same rectangle to centre its text on it.
                    AbsoluteLayout.SetLayoutBounds(frameiz, new Rectangle(width - 60, 2, 60, 35));
                    frameiz.HasShadow = false;
                    frameiz.BackgroundColor = Color.FromHex(ColorRenlevexBlue);
                    al.Children.Add(frameiz);

                    RLabel izlabel = new RLabel();
                    izlabel.Text = DicValueString(dic, "discount");
                    izlabel.HorizontalTextAlignment = TextAlignment.Center;
                    izlabel.VerticalTextAlignment = TextAlignment.Center;
                    izlabel.TextColor = Color.White;
                    izlabel.FontSize = lFontSmall;
                    AbsoluteLayout.SetLayoutBounds(izlabel, new Rectangle(width - 60, 2, 60, 35));
                    izlabel.IsEnabled = false;
                    al.Children.Add(izlabel);
                }
                // The price block is a fixed 80 units at the bottom of rec, and it is reserved
                // further down even when neither price nor oldprice is set.
                int bottomheight = 80;
                if ((DicValueString(dic, "price") != "") || (DicValueString(dic, "oldprice") != ""))
                {
                    Frame frameprice = new Frame();
                    frameprice.CornerRadius = 10f;
                    AbsoluteLayout.SetLayoutBounds(frameprice, new Rectangle(rec.Left, rec.Bottom - bottomheight, rec.Width, bottomheight));
                    frameprice.HasShadow = false;
                    frameprice.BackgroundColor = Color.FromHex("f1f1f1");
                    al.Children.Add(frameprice);

                    RLabel pricelabel = new RLabel();
                    pricelabel.Text = DicValueString(dic, "price");
                    pricelabel.HorizontalTextAlignment = TextAlignment.Center;
                    pricelabel.VerticalTextAlignment = TextAlignment.Center;
                    pricelabel.TextColor = Color.FromHex(ColorRenlevexBlue);
                    pricelabel.FontSize = lFontMedium;
                    pricelabel.FontAttributes = FontAttributes.Bold;
                    Size sz1 = PlatformApp.StringSize(pricelabel.Text, "Bold", lFontMedium, 1000);
                    // The price line is centred in the block: with a block of 80 and a text height
                    // of 30, its top is rec.Bottom - 80 + 25.
                    AbsoluteLayout.SetLayoutBounds(pricelabel, new Rectangle(rec.Left, rec.Bottom - bottomheight + (bottomheight - sz1.Height) / 2, rec.Width, sz1.Height));
                    pricelabel.IsEnabled = false;
                    al.Children.Add(pricelabel);

                    if (DicValueString(dic, "oldprice") != "")
                    {
                        RLabel oldpricelabel = new RLabel();
                        oldpricelabel.Text = DicValueString(dic, "oldprice");
                        oldpricelabel.HorizontalTextAlignment = TextAlignment.Center;
                        oldpricelabel.VerticalTextAlignment = TextAlignment.Center;
                        oldpricelabel.TextColor = Color.Black;
                        oldpricelabel.FontSize = lFontSmall;
                        Size sz = PlatformApp.StringSize(oldpricelabel.Text, "", lFontSmall, 1000);
                        // The old price sits directly above the price line; its offset is based on
                        // the price height sz1, so the two lines never overlap.
                        AbsoluteLayout.SetLayoutBounds(oldpricelabel, new Rectangle(rec.Left, rec.Bottom - bottomheight + (bottomheight - sz1.Height) / 2 - sz.Height, rec.Width, sz.Height));
                        al.Children.Add(oldpricelabel);

                        Image im = new Image();
                        im.Source = "renlevex_oldprice.png";
                        // The old-price image is sized to the measured old-price text and centred
                        // over it.
                        AbsoluteLayout.SetLayoutBounds(im, new Rectangle(rec.Left + (rec.Width - sz.Width) / 2, rec.Bottom - bottomheight + (bottomheight - sz1.Height) / 2 - sz.Height, sz.Width, sz.Height));
                        al.Children.Add(im);
                    };
                    if (DicValueString(dic, "delivery") != "")
                    {
                        Size sz = PlatformApp.StringSize(DicValueString(dic, "delivery"), "", lFontSmall, 1000);
                        Frame frmdelivery = new Frame();
                        frmdelivery.CornerRadius = (float)sz.Height / 2;
                        frmdelivery.HasShadow = false;
                        frmdelivery.BackgroundColor = Color.White;
                        // The delivery pill sits just below the price line. It is 10 units wider
                        // than its text and centred, and its corner radius is half its height, so
                        // its ends are round.
                        AbsoluteLayout.SetLayoutBounds(frmdelivery, new Rectangle(rec.Left + (rec.Width - sz.Width - 10) / 2, rec.Bottom - bottomheight + (bottomheight - sz1.Height) / 2 + sz1.Height, sz.Width + 10, sz.Height));
                        al.Children.Add(frmdelivery);
                        RLabel deliverylabel = new RLabel();
                        deliverylabel.Text = DicValueString(dic, "delivery");
                        deliverylabel.HorizontalTextAlignment = TextAlignment.Center;
                        deliverylabel.VerticalTextAlignment = TextAlignment.Center;
                        deliverylabel.TextColor = Color.Black;
                        deliverylabel.FontAttributes = FontAttributes.Bold;
                        deliverylabel.FontSize = lFontSmall;
                        AbsoluteLayout.SetLayoutBounds(deliverylabel, new Rectangle(rec.Left, rec.Bottom - bottomheight + (bottomheight - sz1.Height) / 2 + sz1.Height, rec.Width, sz.Height));
                        al.Children.Add(deliverylabel);
                    }
                };
                // rec moves down 35, the badge height, so the image starts below the badge.
                // captionheight grows by the price block plus 5, so the image ends above that
                // block.
                rec = new Rectangle(rec.Left, rec.Top + 35, rec.Width, rec.Height - 35);
                captionheight = captionheight + bottomheight + 5;
            };
            // The image takes rec height minus caption space; rec height 240 with captionheight 60
            // gives an image 180 high from rec.Top.
            double imageheight = rec.Height - captionheight;
            var img = new Image();
            img.Source = DicValueString(dic, "image");
            AbsoluteLayout.SetLayoutBounds(img, new Rectangle(rec.Left, rec.Top, rec.Width, imageheight));
            if (type == "VIN")
            {
                // VIN overrides this with a square a quarter of rec width at the top-left, so the
                // captions start right under that square.
                imageheight = rec.Width / 4;
                AbsoluteLayout.SetLayoutBounds(img, new Rectangle(rec.Left, rec.Top, imageheight, imageheight));
            }
            img.IsEnabled = false;
            al.Children.Add(img);
            double captiontop = rec.Top + imageheight;
            // Up to two labels are stacked from captiontop, caption first and detail second; an
            // empty string is skipped and takes no space.
            if (captionheight > 0)
            {
                double curheight = 0;
                for (int i = 1; i <= 2; i++)
                {
                    string st = "";
                    string cap = "caption";
                    if (i == 2) cap = "detail";
                    st = DicValueString(dic, cap);
                    if (st != "")
                    {
                        Size sm = PlatformApp.StringSize(st, DicValueString(dic, cap + "style"), lFontSmall, rec.Width);
                        // For ITEM the slots are fixed, one line for the caption and two for the
                        // detail, however long the text is.
                        if ((i == 1) && (type == "ITEM"))
                        {
                            sm = PlatformApp.StringSize("1", DicValueString(dic, cap + "style"), lFontSmall, rec.Width);
                        };
                        if ((i == 2) && (type == "ITEM"))
                        {
                            sm = PlatformApp.StringSize("1\r\n1", DicValueString(dic, cap + "style"), lFontSmall, rec.Width);
                        };
                        double captheight = sm.Height;
                        // Except for VIN, a label that would overrun the reserved space is cut to
                        // what is left; captionheight 40 with 30 already used leaves 10.
                        if ((curheight + captheight > captionheight) && (type != "VIN"))
                        {
                            captheight = captionheight - curheight;
                        };

                        RLabel captionlabel = new RLabel();
                        captionlabel.Text = st;
                        captionlabel.HorizontalTextAlignment = TextAlignment.Center;
                        // The align key accepts start or end in any case; any other value keeps
                        // the text centred.
                        if (DicValueString(dic, cap + "align").ToLower() == "start") captionlabel.HorizontalTextAlignment = TextAlignment.Start;
                        if (DicValueString(dic, cap + "align").ToLower() == "end") captionlabel.HorizontalTextAlignment = TextAlignment.End;
                        captionlabel.VerticalTextAlignment = TextAlignment.Start;
                        captionlabel.FontAttributes = FontAttributesFromStyle(DicValueString(dic, cap + "style"));
                        captionlabel.TextColor = Color.FromHex(ColorRenlevexText);
                        // The detail text defaults to gray and the caption to the text colour; a
                        // non-empty color key overrides either one.
                        if (i == 2) captionlabel.TextColor = Color.Gray;
                        if (DicValueString(dic, cap + "color") != "")
                        {
                            captionlabel.TextColor = Color.FromHex(DicValueString(dic, cap + "color"));
                        };
                        captionlabel.FontSize = FontSizeFromStyle(DicValueString(dic, cap + "style"));
                        AbsoluteLayout.SetLayoutBounds(captionlabel, new Rectangle(rec.Left, captiontop, rec.Width, captheight));
                        captionlabel.IsEnabled = false;
                        al.Children.Add(captionlabel);

                        captiontop = captiontop + captheight;
                        curheight = curheight + captheight;
                    }

                };
            };
            if (type == "VIN")
            {
                // VIN tiles also get a button as wide as rec at the bottom of rec; it passes the
                // original dic to click, not the copy parsed from ClassId.
                TornevioButton but = new TornevioButton(TornevioButtonType.BlueSmall, "Подобрать", rec.Width, (o, e) =>
                  {
                      click(dic);
                  });
                AbsoluteLayout.SetLayoutBounds(but, new Rectangle(rec.Left, rec.Top + rec.Height - but.HeightRequest, but.WidthRequest, but.HeightRequest));
                al.Children.Add(but);
            }
            al.WidthRequest = width;
            al.HeightRequest = height;
            return al;
        }

        /// <summary>
        /// Builds a horizontally scrolling strip of tiles as a bare scroll view for use inside
        /// another layout. ExCellScroll builds the same strip inside a ViewCell, with other
        /// background colours.
        /// </summary>
        public static RScrollView ExCellScrollSource(int height, int itemwidth, int border, int space, List<Dictionary<string, object>> data, Action<Dictionary<string, object>> click, bool paging)
        {
            RScrollView rs = new RScrollView();
            rs.HideScrollBar = true;
            rs.Orientation = ScrollOrientation.Horizontal;
            rs.BackgroundColor = Color.FromHex(ColorRenlevexBackground);
            rs.Paging = paging;
            // InitPaging runs only after Paging is set, and only when paging is requested.
            if (paging) rs.InitPaging();
            AbsoluteLayout al = new AbsoluteLayout();
            al.BackgroundColor = Color.FromHex(ColorRenlevexBackground);
            // The content width is border + count*(itemwidth+space); three tiles of 150 with space
            // 10 and border 5 give 485, with tiles at x 5, 165 and 325.
            AbsoluteLayout.SetLayoutBounds(al, new Rectangle(0, 0, data.Count * (itemwidth + space) + border, height));
            AbsoluteLayout.SetLayoutBounds(rs, new Rectangle(0, 0, Width, height));
            for (int i = 1; i <= data.Count; i++)
            {
                // Each tile gets height minus 2*border and is placed border units from the top, so
                // the gaps above and below are equal.
                var a = ExCellItem(itemwidth, height - border * 2, data[i - 1], click);

                AbsoluteLayout.SetLayoutBounds(a,
                    new Rectangle(border + (i - 1) * (itemwidth + space), border, itemwidth, height - 2 * border));
                al.Children.Add(a);
            };
            // The same total width is added to the WidthRequest, so the scroll range covers every
            // tile.
            al.WidthRequest = al.WidthRequest + border + data.Count * (itemwidth + space);
            rs.Content = al;
            rs.HeightRequest = height;
            // The visible part of the strip is the screen Width; the content beyond it is reached
            // by scrolling.
            rs.WidthRequest = Width;
            return rs;
        }

        /// <summary>
        /// Builds the same tile strip as ExCellScrollSource, wrapped in a ViewCell of the given
        /// height. Here the content width is given only through its layout bounds.
        /// </summary>
        public static ViewCell ExCellScroll(int height, int itemwidth, int border, int space, List<Dictionary<string, object>> data, Action<Dictionary<string, object>> click, bool paging)
        {
            var vi = new ViewCell();
            RScrollView rs = new RScrollView();
            rs.HideScrollBar = true;
            rs.Orientation = ScrollOrientation.Horizontal;
            rs.BackgroundColor = Color.FromHex(ColorRight);
            rs.Paging = paging;
            if (paging) rs.InitPaging();
            AbsoluteLayout al = new AbsoluteLayout();
            al.BackgroundColor = Color.FromHex(ColorBackground);
            AbsoluteLayout.SetLayoutBounds(al, new Rectangle(0, 0, data.Count * (itemwidth + space) + border, height));
            AbsoluteLayout.SetLayoutBounds(rs, new Rectangle(0, 0, Width, height));
            for (int i = 1; i <= data.Count; i++)
            {
                var a = ExCellItem(itemwidth, height - border * 2, data[i - 1], click);

                AbsoluteLayout.SetLayoutBounds(a,
                    new Rectangle(border + (i - 1) * (itemwidth + space), border, itemwidth, height - 2 * border));
                al.Children.Add(a);
            };
            rs.Content = al;
            vi.View = rs;
            vi.Height = height;
            return vi;
        }

        /// <summary>
        /// Passes the event name and optional string properties on to ACenter.AddEvent unchanged.
        /// </summary>
        public static void ToEvent(string st, Dictionary<string, string> dic = null)
        {
            ACenter.AddEvent(st, dic);
        }

        // Вызов события Brinovo.Telemetry.TraceMessage c dictionary value
        public static void ToEventBrinovo(Dictionary<string, object> value, Action<bool> fin = null)
        {
            // The caller's dictionary is changed in place: appver, login and os are overwritten
            // before it is serialized.
            value["appver"] = PlatformApp.GetVersion();
            value["login"] = DicValueString(Brinovo.App.UserDic, "Login");
            // Every platform other than Android is reported as IOS.
            if (isAndroid)
            {
                value["os"] = "Android";
            }
            else
            {
                value["os"] = "IOS";
            };
            // The JSON is posted to urlroot2 plus Telemetry/Trace with the app's main token. fin,
            // if given, gets true from the success handler and false from the error handler, and
            // the response text is not used.
            Utils.PostUrlContent(urlroot2 + "Telemetry/Trace", (st) =>
            {
                if (fin != null) fin(true);
            }, (st) =>
            {
                if (fin != null) fin(false);
            }, Utils.JsonFromObject(value, false), Brinovo.App.Maintoken);

        }

        // Вызов события ToLogString, с формированием строки из входных параметров
        public static void ToLog(DateTime from, DateTime to, string url, string result)
        {
            // Formats one timing entry as HTML: a bold URL, the start and end times in ru-RU
            // format, the duration in seconds, the result and, on Android or iOS, a memory
            // reading.
            double sec = (to - from).TotalSeconds;
            System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("ru-RU");
            string st = "";
            if (isAndroid || isIOS) st = "<br>Memory: " + PlatformApp.GetMem();
            string res = "";
            // Calls longer than 800 ms get a red URL; a 1.2 s call is marked red, a 0.5 s call is
            // not.
            if ((to - from).TotalMilliseconds > 800) res += "<font color=\"red\">";
            res += "   <b>" + url + "</b><br>";
            if ((to - from).TotalMilliseconds > 800) res += "</font>";
            res += from.ToString(ci) + "    " + to.ToString(ci) + "   (" + sec.ToString() + ")<br>";
            res += result + st + "<br><br>";
            Tools.ToLogString(res, false);
        }

        /// <summary>
        /// Turns recognized speech text into a code for SpeechEntry. 0 puts the text into the
        /// entry. 2 clears the entry when удалить or очистить is heard. 1 stops, with the reason in
        /// rescancel: error, noentry or the matched word from SpeechCommitList. final is only
        /// written to the debug output.
        /// </summary>
        private static int ParceText(string st, bool final, out string rescancel)
        {
            PlatformApp.OutputDebugString("Говорю: " + st + " final:" + final.ToString());
            // The text is lower-cased and ^ is replaced by the word крышка before any matching, so
            // commit-list entries with capitals never match.
            st = st.ToLower().Replace("^", "крышка");
            // The error check comes after lower-casing, so Error and ERROR also return 1 and leave
            // the entry as it is.
            if (st == "error")
            {
                rescancel = "error"; return 1;
            }
            if (SpeechEntry == null)
            {
                rescancel = "noentry"; return 1;
            }
            // Matching is done per space-separated word, so удалить inside a longer word does not
            // count.
            List<string> bukvs = st.Split(' ').ToList();
            // The clear check runs before the commit check, so удалить wins even when a commit
            // word is also present.
            if (bukvs.IndexOf("удалить") >= 0 || bukvs.IndexOf("очистить") >= 0)
            {
                SpeechEntry.Text = "";
                rescancel = "удалить";
                return 2;
            };
            // The first word, in spoken order, that is found in SpeechCommitList is returned, and
            // the entry text is not changed.
            foreach (string b in bukvs)
            {
                if (SpeechCommitList.IndexOf(b) >= 0)
                {
                    rescancel = b;
                    return 1;
                }
            }
            rescancel = "";
            // With no command word, the lower-cased text replaces the entry's text.
            SpeechEntry.Text = st;
            return 0;
        }

        /// <summary>
        /// Draws five stars in a row, each one height by height, from a numeric rating in which
        /// each star covers 20 points.
        /// </summary>
        public static void DrawRating(AbsoluteLayout par, double left, double top, string rating, double height)
        {
            double r = ToDouble(rating);
            for (int i = 1; i <= 5; i++)
            {
                Image im = new Image();
                // A star is full from 18 of its 20 points and half from 10. For rating 73, stars 1
                // to 3 are full, star 4 is half (70 or more) and star 5 is empty.
                if (r >= (i - 1) * 20 + 18)
                {
                    im.Source = "star_f.png";
                }
                else
                if (r >= (i - 1) * 20 + 10)
                {
                    im.Source = "star_h.png";
                }
                else
                {
                    im.Source = "star_e.png";
                };
                AbsoluteLayout.SetLayoutBounds(im, new Rectangle(left + (i - 1) * height, top, height, height));
                par.Children.Add(im);
            }
        }
        public static void QuickInfo(AbsoluteLayout par, string qim, string qcap)
        {
            PlatformApp.OutputDebugString("QuickInfo****************");
            // Returns without drawing when a quickinfo element is found in par; the layer built
            // below carries that ClassId, so a second call while one is shown adds nothing.
            if (Utils.FindByClassName(par, "quickinfo") != null) return;
            var qal = new AbsoluteLayout();
            qal.ClassId = "quickinfo";
            qal.Opacity = 0;
            // The layer spans Width by Height from par's origin and starts fully transparent, so
            // it can be faded in after its children are added.
            AbsoluteLayout.SetLayoutBounds(qal, new Rectangle(0, 0, Width, Height));
            par.Children.Add(qal);

            var frm = new Frame();
            AbsoluteLayout.SetLayoutBounds(frm, new Rectangle((Width - 150) / 2, (Height - 150) / 2, 150, 150));
            frm.BackgroundColor = Color.Black;
            frm.Opacity = 0.5;
            frm.CornerRadius = 10;
            qal.Children.Add(frm);
            // The caption is measured 130 wide, the frame width minus 10 on each side. The image
            // (70) plus a gap (10) and the caption are centred together as one block of 80 plus
            // the caption height.
            Size s1 = PlatformApp.StringSize(qcap, "", FontSmall, 130);
            var qimage = new Image();
            qimage.Source = qim;
            AbsoluteLayout.SetLayoutBounds(qimage, new Rectangle((Width - 70) / 2, (Height - 80 - s1.Height) / 2, 70, 70));
            qal.Children.Add(qimage);

            var qlabel = new LPLabel();
            qlabel.Text = qcap;
            qlabel.FontSize = FontSmall;
            qlabel.TextColor = Color.White;
            qlabel.HorizontalTextAlignment = TextAlignment.Center;
            AbsoluteLayout.SetLayoutBounds(qlabel, new Rectangle((Width - 150) / 2 + 10, (Height - 80 - s1.Height) / 2 + 80, 130, s1.Height));
            qal.Children.Add(qlabel);
            qal.FadeTo(1, 250);
            // Each timer callback returns false, so it runs once. The removal 300 ms after the
            // fade-out starts lets the 250 ms fade finish before the layer is removed from par.
            Device.StartTimer(System.TimeSpan.FromMilliseconds(1500d), delegate
            {
                qal.FadeTo(0, 250);
                Device.StartTimer(System.TimeSpan.FromMilliseconds(300d), delegate
                {
                    par.Children.Remove(qal);
                    return false;
                });
                return false;
            });
        }
    }
}
