/*
 * Reusable controls for .NET MAUI pages: a two-state image switch, an Entry that can force
 * uppercase, a five-star rating row, a row of table cells and a toolbar laid out by alignment.
 * Child views get a ClassId, and Utils.FindByClassName finds them again for later updates. The
 * toolbar's Add methods each append a descriptor to Elements, add the child view and call Resize.
 * SizeChanged calls Resize again once the real width is known. Finish has to run after all
 * AddButton calls so that buttons held back on narrow screens become a popup menu.
 */
namespace Common;

#region TornevioSwitch

/// <summary>
/// Two-state switch made of three images stacked at the same origin: the off and on images
/// cross-fade and a thumb image slides right. A tap toggles the switch with animation and raises
/// Toggled. SetToggle changes the state instantly and does not raise Toggled.
/// </summary>
public class TornevioSwitch : AbsoluteLayout {
    #region Внутренние переменные

    Image imgoff;
    Image imgon;
    Image imgthumb;

    /// <summary>
    /// Receives the switch and its new state. Only a tap raises it, and only after a 200 ms delay.
    /// </summary>
    public Action<Object, Boolean> Toggled;
    /// <summary>
    /// Writing this field directly does not update the images, so use SetToggle to keep the picture
    /// and the state in step.
    /// </summary>
    public Boolean IsToggled;

    #endregion


    #region Public методы

    public void SetToggle(Boolean tg) {
        IsToggled = tg;
        if (tg) {
            imgoff.Opacity = 0;
            imgon.Opacity = 1;
            // The thumb offset scales from a 350-wide design, so a width of 70 gives 70 / 350 *
            // 110 = 22.
            imgthumb.TranslationX = WidthRequest / 350 * 110;
        } else {
            imgoff.Opacity = 1;
            imgon.Opacity = 0;
            imgthumb.TranslationX = 0;
        }
    }
    #endregion

    /// <summary>
    /// Image arguments are image sources. Every horizontal size is scaled from a 350-unit-wide
    /// design.
    /// </summary>
    public TornevioSwitch(String imoff, String imon, String imthumb, Double width, Double height) {
        WidthRequest = width;
        HeightRequest = height;

        imgoff = new Image();
        AbsoluteLayout.SetLayoutBounds(imgoff, new Rect(0, 0, width, height));
        imgoff.Source = imoff;
        imgoff.Aspect = Aspect.Fill;
        Children.Add(imgoff);
        imgoff.IsEnabled = false;

        imgon = new Image();
        AbsoluteLayout.SetLayoutBounds(imgon, new Rect(0, 0, width, height));
        imgon.Source = imon;
        imgon.Aspect = Aspect.Fill;
        Children.Add(imgon);
        imgon.IsEnabled = false;

        imgthumb = new Image();
        // The thumb starts at 40/350 of the width and is 180/350 wide. At width 350 it spans
        // 40..220, and after the 110 shift it spans 150..330.
        AbsoluteLayout.SetLayoutBounds(imgthumb, new Rect(width / 350 * 40, 0, width / 350 * 180, height));
        imgthumb.Source = imthumb;
        Children.Add(imgthumb);
        imgthumb.IsEnabled = false;

        // Runs after all three images exist and sets the initial off state without raising
        // Toggled.
        SetToggle(false);

        var tap = new TapGestureRecognizer();
        GestureRecognizers.Add(tap);
        // The state flips before the animation starts. The animation uses the captured constructor
        // width, not WidthRequest, so a later WidthRequest change affects SetToggle but not taps.
        tap.Tapped += (object o, TappedEventArgs e) => {
            IsToggled = !IsToggled;
            if (IsToggled) {
                imgoff.FadeTo(0, 150);
                imgon.FadeTo(1, 150);
                imgthumb.TranslateTo(width / 350 * 110, 0, 150);
            } else {
                imgoff.FadeTo(1, 150);
                imgon.FadeTo(0, 150);
                imgthumb.TranslateTo(0, 0, 150);
            }
            // One-shot timer: the 200 ms interval is longer than the 150 ms animations, and the
            // tick stops the timer so it fires once. Each tap creates its own timer, and each tick
            // reads IsToggled as it is at that moment, so rapid taps can report the same final
            // state more than once.
            var timer = Application.Current.Dispatcher.CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(200);
            timer.Tick += (s, a) => {
                Tools.InMainThread(() => {
                    Toggled(this, IsToggled);
                });
                timer.Stop();
            };
            timer.Start();        };
        
    }
}

#endregion

#region SEntry

/// <summary>
/// Entry с возможностью ввода в верхнем регистре
/// </summary>
public class SEntry : Entry {
    public bool Border = false;
    public bool Uppercase = false;
    public Boolean SoftKeyboard = true;
    public Action<string> OnKeyDown = null;

    /// <summary>
    /// Only the Uppercase flag is read by the shown code.
    /// </summary>
    public SEntry() {
        // The background override applies only on Windows.
        if (Tools.isWindows) {
            BackgroundColor = Color.FromArgb("00000000");
        }
        // Uppercase is checked on every change, so turning it on affects the next edit rather than
        // existing text. The whole text is rewritten each time, not just the typed character.
        TextChanged += (object o, TextChangedEventArgs e) => {
            if (Uppercase) {
                this.Text = this.Text.ToUpper();
            }
        };            
    }
}

#endregion

#region TornevioStars

/// <summary>
/// Пять звездочек рейтинга
/// </summary>
/// <param name="width">Ширина элемента в пикселях</param>
/// <param name="value">Значение рейтинга (1-5)</param>
/// <param name="action">Действие при выборе значения</param>
/// <param name="pref">Префикс-заголовок</param>
/// <param name="onpopup">Используется во всплывающем окне</param>
public class TornevioStars : AbsoluteLayout {

    /// <summary>
    /// Stars 1..value start filled, so 0 or less shows none and more than 5 shows all. A null
    /// action gives a smaller read-only row: the star size is hgt - 2 * offs, which is 40 when
    /// interactive and 26 when read-only.
    /// </summary>
    public TornevioStars(String pref, Int32 value, Double width, Action<Int32> action, Boolean onpopup = true) {

        Int32 hgt = 50;
        Int32 offs = 5;
        Double offx = 10;
        if (action == null) {
            hgt = 30;
            offs = 2;
        }

        System.Drawing.Size sz = PlatformApp.StringSize(pref, "", Tools.FontSmall, 1000);
        if (pref != "") {
            var lp = new Label();
            lp.FontAutoScalingEnabled = false;
            lp.FontSize = Tools.FontSmall;
            lp.TextColor = Color.FromArgb(Tools.ColorRenlevexGrayText);
            lp.VerticalTextAlignment = TextAlignment.Center;
            lp.Text = pref;
            // The prefix sits at x = 10, and the stars are pushed right by its measured width plus
            // 5.
            SetLayoutBounds(lp, new Rect(offx, 0, sz.Width + 10, hgt));
            Children.Add(lp);
            offx += sz.Width + 5;
        }

        if (action == null) {
            offx = 0;
        }

        for (int i = 1; i <= 5; i++) {
            var im = new Image();
            // The ClassId lets SetValue find each star again without keeping references.
            im.ClassId = "Star" + i.ToString();
            if (i <= value) {
                im.Source = "renlevex_star_b.png";
            } else {
                im.Source = "renlevex_star_g.png";
            }
            // Stars are placed edge to edge. For example, interactive with no prefix gives offx 10
            // and size 40, so star 3 sits at x = 10 + 2 * 40 = 90, y = 5.
            AbsoluteLayout.SetLayoutBounds(im, new Rect(offx + (i - 1) * (hgt - offs * 2), offs, hgt - offs * 2, hgt - offs * 2));
            Children.Add(im);
        }

        if (action != null) {
            // The touch panel is 200 wide, which is five 40-wide stars, and starts at offx so
            // touch X is measured from the first star's left edge.
            var pa = new STouchPanel();
            pa.OnTouchBegin = (object o, Microsoft.Maui.Graphics.Point p) => {
                // X is rounded up to a whole star of 40 and capped at 5. X = 85 gives 2 with
                // remainder 5, so 3; X = 80 gives exactly 2; X = 0 gives 0 and clears every star.
                // Each touch repaints and calls action.
                Int32 v = (Int32)p.X / 40;
                if (p.X % 40 > 0) {
                    v++;
                }
                if (v > 5) {
                    v = 5;
                }
                this.SetValue(v);
                action(v);
            };
            // Dragging uses the current point p2 with the same mapping, so the rating follows the
            // finger.
            pa.OnTouchMove = (object o, Microsoft.Maui.Graphics.Point p1, Microsoft.Maui.Graphics.Point p2) => {
                Int32 v = (Int32)p2.X / 40;
                if (p2.X % 40 > 0) {
                    v++;
                }
                if (v > 5) {
                    v = 5;
                }
                this.SetValue(v);
                action(v);
            };
            AbsoluteLayout.SetLayoutBounds(pa, new Rect(offx, 5, 200, 50));
            Children.Add(pa);
        }

        WidthRequest = width;
        HeightRequest = hgt;
    }

    /// <summary>
    /// Repaints by ClassId lookup using the same filled/empty rule as the constructor.
    /// </summary>
    private void SetValue(Int32 value) {
        for (int i = 1; i <= 5; i++) {
            Image im = (Image)Utils.FindByClassName(this, "Star" + i.ToString());
            if (i <= value) {
                im.Source = "renlevex_star_b.png";
            } else {
                im.Source = "renlevex_star_g.png";
            }
        }
    }
}

#endregion

#region TornevioTableRow

/// <summary>
/// Строка в таблице элементов
/// </summary>
class TornevioTableRow : AbsoluteLayout {

    /// <summary>
    /// Each dictionary describes one cell by the keys value, style, align and width. Cells are
    /// placed left to right at their given widths. The row is as wide as their sum and as tall as
    /// its tallest cell; widths 120 and 80 put the second cell at x = 120 and set WidthRequest to
    /// 200.
    /// </summary>
    public TornevioTableRow(List<Dictionary<String, Object>> li, System.Action click = null) {
        Int32 offx = 0;
        Double hgh = 0;

        // One recognizer is shared by all cells, so tapping any cell calls click. No recognizer is
        // made when click is null.
        TapGestureRecognizer tap = null;
        if (click != null) {
            tap = new TapGestureRecognizer();
            tap.Tapped += (object o, TappedEventArgs e) => {
                click.Invoke();
            };
        }

        foreach (var d in li) {
            var lb = new Label();
            lb.FontAutoScalingEnabled = false;
            lb.FontSize = Tools.FontSmall;
            lb.FontAttributes = Tools.FontAttributesFromStyle(Utils.DicValueString(d, "style"));
            lb.Text = Utils.DicValueString(d, "value");
            lb.TextColor = Color.FromArgb(Tools.ColorRenlevexText);
            // Alignment is compared case-insensitively. Any other value keeps the default start
            // alignment.
            if (Utils.DicValueString(d, "align").ToLower() == "right") {
                lb.HorizontalTextAlignment = TextAlignment.End;
            }
            if (Utils.DicValueString(d, "align").ToLower() == "center") {
                lb.HorizontalTextAlignment = TextAlignment.Center;
            }
            // Height is measured with the cell width as the wrap limit, plus 5 of padding. hgh
            // keeps the largest value so the row fits its tallest cell.
            System.Drawing.Size sz = PlatformApp.StringSize(lb.Text, Utils.DicValueString(d, "style"), Tools.FontSmall, Utils.DicValueInt(d, "width"));
            AbsoluteLayout.SetLayoutBounds(lb, new Rect(offx, 0, Utils.DicValueInt(d, "width"), sz.Height + 5));
            hgh = Math.Max(hgh, sz.Height + 5);

            if (click != null) {
                lb.GestureRecognizers.Add(tap);
            }
            
            Children.Add(lb);
            offx += Utils.DicValueInt(d, "width");
        }
        WidthRequest = offx;
        HeightRequest = hgh;
    }
}
#endregion

#region TornevioToolbar

/// <summary>
/// Toolbar whose Elements hold descriptors keyed classname, align, type and, for labels, width.
/// Resize places only End/EndDetail entries that form the tail of Elements and Start/StartDetail
/// entries that form its head.
/// </summary>
internal class TornevioToolbar : AbsoluteLayout {

    // width - если >0 то в начале обрезается, 
    // если 0, то занимает все свободное пространство

    public List<Dictionary<String, Object>> Elements;
    /// <summary>
    /// Buttons held back by AddButton on narrow screens. The list stays null until the first one,
    /// and Finish turns the list into a popup menu.
    /// </summary>
    public List<Dictionary<String, Object>> Buttons;
    public Int32 Space = 5;

    private Boolean details;
    /// <summary>
    /// 0 means no cap. Otherwise Resize clamps HeightRequest to this value both before and after
    /// growing it.
    /// </summary>
    public Int32 MaxHeight;

    /// <summary>
    /// Lays out the right side first and then the left side, because left-side label widths depend
    /// on how much room the right side used (offxe).
    /// </summary>
    private void Resize() {
        Double offx = this.Space, offxe = this.Space, offd = offxe;

        // A zero height falls back to the default of 50.
        if (HeightRequest == 0) {
            HeightRequest = 50;
        }
        if (MaxHeight > 0 && HeightRequest > MaxHeight) {
            HeightRequest = MaxHeight;
        }

        // If any detail element exists on a side, labels on that side are stacked in rows from y =
        // 5 instead of being centred vertically.
        Boolean hasd = false, hase = false;
        foreach (var r in Elements) {
            if (((TornevioToolbarAlign)r["align"]) == TornevioToolbarAlign.StartDetail) {
                hasd = true;
            }
            if (((TornevioToolbarAlign)r["align"]) == TornevioToolbarAlign.EndDetail) {
                hase = true;
            }
        }

        Double offdy = 5;
        //Labels и кнопки с End

        for (int i = Elements.Count; i >= 1; i--) {
            // Walks backward from the last element and stops at the first one that is not
            // End/EndDetail. The last element is therefore placed rightmost.
            if (((TornevioToolbarAlign)Elements[i - 1]["align"]) != TornevioToolbarAlign.End && ((TornevioToolbarAlign)Elements[i - 1]["align"]) != TornevioToolbarAlign.EndDetail) {
                break;
            }
            View el = Utils.FindByClassName(this, (String)Elements[i - 1]["classname"]);
            // Hidden or missing elements are skipped and take up no space.
            if (el == null || !el.IsVisible) {
                continue;
            }
            if (Elements[i - 1]["type"].ToString() == "label") {
                Label l = (Label)el;
                String fa = "";
                if (l.FontAttributes == FontAttributes.Bold) {
                    fa = "Bold";
                }
                // A label width of 0 means the label is measured against the whole toolbar width.
                // The font size gets +1 as margin, a fixed width overrides the measured width, and
                // the height is always measured + 5.
                Double w = Utils.DicValueDouble(Elements[i - 1], "width");
                if (w == 0) {
                    w = Width;
                }
                System.Drawing.Size sz = PlatformApp.StringSize(l.Text, fa, l.FontSize + 1, w);
                if (Utils.DicValueDouble(Elements[i - 1], "width") > 0) {
                    l.WidthRequest = Utils.DicValueDouble(Elements[i - 1], "width");
                } else {
                    l.WidthRequest = (sz.Width + 5);
                }
                l.HeightRequest = (sz.Height + 5);
            }
            // An End label records the current right offset in offd. A detail label that comes
            // earlier in the list then resets offxe to that offset, so it shares the same column
            // and stacks below through offdy.
            if (Elements[i - 1]["type"].ToString() == "label" && ((TornevioToolbarAlign)Elements[i - 1]["align"]) == TornevioToolbarAlign.End) {
                offd = offxe;
            }
            if (((TornevioToolbarAlign)Elements[i - 1]["align"]) == TornevioToolbarAlign.EndDetail) {
                offxe = offd;
            }
            offxe += el.WidthRequest;
            if (hase && Elements[i - 1]["type"].ToString() == "label") {
                // Example: Width 400, Space 5 and one End button 80 wide take offxe from 5 to 85,
                // placing the button at x = 315. offxe then becomes 90.
                AbsoluteLayout.SetLayoutBounds(el, new Rect(Width - offxe, offdy, el.WidthRequest, el.HeightRequest));
                offdy += el.HeightRequest;
            } else {
                AbsoluteLayout.SetLayoutBounds(el, new Rect(Width - offxe, (HeightRequest - el.HeightRequest) / 2, el.WidthRequest, el.HeightRequest));
            }
            offxe += Space;
        }

        //Labels и кнопки с Start
        offdy = 5;
        // offds remembers the x where the current Start label column begins, mirroring offd on the
        // right.
        double offds = offx;
        foreach (var r in Elements) {
            // Walks forward from the first element and stops at the first one that is not
            // Start/StartDetail.
            if (((TornevioToolbarAlign)r["align"]) != TornevioToolbarAlign.Start && ((TornevioToolbarAlign)r["align"]) != TornevioToolbarAlign.StartDetail) {
                break;
            }
            View el = Utils.FindByClassName(this, (String)r["classname"]);
            if (el == null || !el.IsVisible) {
                continue;
            }
            if (r["type"].ToString() == "label") {
                Label l = (Label)el;
                String fa = "";
                if (l.FontAttributes == FontAttributes.Bold) {
                    fa = "Bold";
                }
                Double w = Utils.DicValueDouble(r, "width");
                if (w == 0) {
                    // An auto-width label gets the space between the left offset and the
                    // right-side usage. Width 400, offxe 90 and offx 5 leave 305.
                    w = Width - offxe - offx;
                }
                if (r["type"].ToString() == "label" && ((TornevioToolbarAlign)r["align"]) == TornevioToolbarAlign.StartDetail) {
                    w = Width - offxe - offds;
                };
                System.Drawing.Size sz = PlatformApp.StringSize(l.Text, fa, l.FontSize + 1, w);
                if (Utils.DicValueDouble(r, "width") > 0) {
                    l.WidthRequest = Utils.DicValueDouble(r, "width");
                } else {
                    l.WidthRequest = (sz.Width + 5);
                }
                l.HeightRequest = (sz.Height + 5);
            }
            // A Start label fixes the column start. A StartDetail label moves offx back to it, so
            // it is stacked under that column instead of following it.
            if (r["type"].ToString() == "label" && ((TornevioToolbarAlign)r["align"]) == TornevioToolbarAlign.Start) {
                offds = offx;
            }
            if (r["type"].ToString() == "label" && ((TornevioToolbarAlign)r["align"]) == TornevioToolbarAlign.StartDetail) {
                offx = offds;
            }
            if (hasd && r["type"].ToString() == "label") {
                AbsoluteLayout.SetLayoutBounds(el, new Rect(offds, offdy, el.WidthRequest, el.HeightRequest));
                offdy += el.HeightRequest;
            } else {
                AbsoluteLayout.SetLayoutBounds(el, new Rect(offx, (HeightRequest - el.HeightRequest) / 2, el.WidthRequest, el.HeightRequest));
            }
            offx += el.WidthRequest + Space;
        }
        // Stacked labels can outgrow the bar, so the height grows to the last row's bottom + 5.
        // The clamp that follows still lets MaxHeight win.
        if (hasd && HeightRequest < offdy + 5) {
            HeightRequest = offdy + 5;
        }


        if (MaxHeight > 0 && HeightRequest > MaxHeight) {
            HeightRequest = MaxHeight;
        }
    }

    /// <summary>
    /// Buttons stays null here. The SizeChanged hook reruns the layout whenever the actual size
    /// changes.
    /// </summary>
    public TornevioToolbar() {
        Elements = new List<Dictionary<string, object>>();
        HeightRequest = 50;
        SizeChanged += (object s, EventArgs e) => {
            Resize();
        };

    }

    /// <summary>
    /// Добавить изображение
    /// </summary>
    /// <param name="source">Имя файла</param>
    /// <param name="width">Ширина в пикселах</param>
    public Image AddImage(String classname, String source, Int32 width, TornevioToolbarAlign align) {

        // The image takes the toolbar's HeightRequest at call time. A later height change does not
        // resize it.
        var im = new Image();
        im.ClassId = classname;
        im.Source = source;
        Elements.Add(new Dictionary<string, object> { 
                    { "classname", classname }, 
                    { "align", align }, 
                    { "type", "image" }
            });

        im.WidthRequest = width;
        Children.Add(im);
        im.HeightRequest = HeightRequest;
        Resize();
        return im;
    }

    /// <summary>
    /// Добавить значок со счетчиком
    /// </summary>
    /// <param name="source">Имя файла</param>
    /// <param name="count">Значение счетчика</param>
    /// <param name="width">Ширина</param>
    /// <param name="click">Событие Click</param>
    public AbsoluteLayout AddWarning(String classname, String source, Int32 count, TornevioToolbarAlign align, Int32 width, EventHandler click) {

        // Square badge: a counter label is drawn over the image, both width × width.
        AbsoluteLayout al = new AbsoluteLayout();
        al.WidthRequest = width;
        al.HeightRequest = width;
        al.ClassId = classname;

        Image im = new Image();
        im.Source = source;
        AbsoluteLayout.SetLayoutBounds(im, new Rect(0, 0, width, width));
        al.Children.Add(im);

        // The recognizer is attached only to the counter label, which covers the whole square. A
        // null click is ignored.
        TapGestureRecognizer tgrw = new TapGestureRecognizer();
        tgrw.Tapped += (object o, TappedEventArgs e) => {
            if (click != null) {
                click(o, e);
            }
        };


        var lc = new Label();
        lc.FontAutoScalingEnabled = false;
        // The "Label" suffix lets the count be changed later through SetLabel(classname + "Label",
        // ...).
        lc.ClassId = classname + "Label";
        lc.Text = count.ToString().Trim();
        lc.FontSize = Tools.FontSmall;
        lc.FontAttributes = FontAttributes.Bold;
        lc.HorizontalTextAlignment = TextAlignment.Center;
        lc.VerticalTextAlignment = TextAlignment.Center;
        lc.TextColor = Color.FromArgb("FFFFFF");
        lc.GestureRecognizers.Add(tgrw);

        AbsoluteLayout.SetLayoutBounds(lc, new Rect(0, 0, width, width));
        al.Children.Add(lc);

        Children.Add(al);

        Elements.Add(new Dictionary<string, object> { 
                    { "classname", classname }, 
                    { "align", align }, 
                    { "type", "warning" }
            });

        Resize();
        return al;
    }


    /// <summary>
    /// Добавить Label
    /// </summary>
    /// <param name="text">Текст</param>
    /// <param name="align">Выравнивание</param>
    /// <param name="width">Ширина, 0 - длина равна ширине страницы</param>
    public Label AddLabel(String classname, String text, TornevioToolbarAlign align, Double width = 0, String textcolor = "", FontAttributes fattr = FontAttributes.None, Xamarin.Forms.TextAlignment ta = Xamarin.Forms.TextAlignment.Start, EventHandler click = null) {

        TapGestureRecognizer tgrw = new TapGestureRecognizer();
        tgrw.Tapped += (object o, TappedEventArgs e) => {
            if (click != null) {
                click(o, e);
            }
        };

        var lc = new Label();
        lc.FontAutoScalingEnabled = false;
        lc.ClassId = classname;
        // The text is trimmed here, but SetLabel assigns its text untrimmed.
        lc.Text = text.Trim();
        lc.FontAttributes = fattr;
        lc.TextColor = Color.FromArgb(Tools.ColorRenlevexText);
        if (textcolor != "") {
            lc.TextColor = Color.FromArgb(textcolor);
        }
        lc.VerticalTextAlignment = TextAlignment.Center;
        lc.HorizontalTextAlignment = ta;
        lc.FontSize = Tools.FontSmall;
        lc.GestureRecognizers.Add(tgrw);

        // The stored width is what Resize reads: 0 means measure the text, and a positive value
        // fixes the width.
        Elements.Add(new Dictionary<string, object> {
                    { "classname", classname },
                    { "align", align },
                    { "width", width },
                    { "type", "label" }    });
        Children.Add(lc);
        Resize();
        return lc;
    }

    /// <summary>
    /// HeightRequest and Space keep their values.
    /// </summary>
    public void Clear() {
        Children.Clear();
        Elements.Clear();
        Buttons?.Clear();
        MaxHeight = 0;
    }

    /// <summary>
    /// Добавить кнопку
    /// </summary>
    /// <param name="text">Текст</param>
    /// <param name="color">Цвет</param>
    /// <param name="fcolor">Цвет шрифта</param>
    /// <param name="align">Выравнивание слева/справа</param>
    /// <param name="click">Событие Click</param>
    /// <param name="canpopup">Во всплывающем меню, если ширина экрана мала</param>
    public TornevioButton AddButton(String classname, String text, String color, String fcolor, TornevioToolbarAlign align, EventHandler click, Boolean canpopup = false) {
        // If the screen is narrower than 500 and canpopup is set, only a descriptor is stored and
        // null is returned, so callers must handle null. The align and fcolor arguments are not
        // kept.
        if (Tools.Width < 500 & canpopup) {
            if (Buttons == null) {
                Buttons = new List<Dictionary<string, object>>();
            }
            Buttons.Add(new Dictionary<string, object> { { "classname", classname }, { "color", color }, { "name", text }, { "click", click } });
        } else {
            var bu = new TornevioButton(TornevioButtonType.BlueSmall, text, 0, click);
            bu.ClassId = classname;
            bu.SetColor(color, fcolor);
            Elements.Add(new Dictionary<string, object> {
                    { "classname", classname },
                    { "align", align },
                    { "type", "button" }
        });
            Children.Add(bu);
            Resize();
            return bu;
        }
        return null;
    }

    /// <summary>
    /// Call this after every AddButton. Each call with pending buttons appends one more End "Доп."
    /// button. Being appended last, it takes the rightmost slot when the tail is End-aligned.
    /// </summary>
    public void Finish() {
        if (Buttons != null && Buttons.Count > 0) {
            AddButton("###detail", "Доп.", "9C9C9C", "FFFFFF", TornevioToolbarAlign.End, (object o, EventArgs e) => {
                // The cast means the toolbar's Parent must be an AbsoluteLayout to host the popup.
                TornevioPopup lpp = new TornevioPopup("mnuPP", (AbsoluteLayout)this.Parent, "Меню", Tools.ColorRenlevexFrame, true, true, false);

                foreach (var r in Buttons) {
                    // Each menu button closes the popup before invoking the stored click handler.
                    // Menu buttons are the popup width minus 20.
                    TornevioButton lb = new TornevioButton(TornevioButtonType.Gray, Utils.DicValueString(r, "name"), lpp.Width - 20, delegate (object o1, EventArgs e1) {
                        lpp.Close();
                        ((EventHandler)Utils.DicValue(r, "click"))(o1, e1);
                    });
                    lb.SetColor(Utils.DicValueString(r, "color"), "FFFFFF");
                    lb.ClassId = Utils.DicValueString(r, "classname");
                    lpp.MainScroll.ChildAdd(lb, 10);
                    lpp.MainScroll.ChildAddSpace(10);
                }
                lpp.MainScroll.ChildAddSpace(20);
                lpp.Show();
            });
        }
    }

    /// <summary>
    /// A missing classname passes through as null. A view of another type makes the cast throw.
    /// </summary>
    public TornevioButton ButtonFromName(String classname) {
        return (TornevioButton)Utils.FindByClassName(this, classname);
    }

    public Label LabelFromName(String classname) {
        return (Label)Utils.FindByClassName(this, classname);
    }

    /// <summary>
    /// Resize is needed because the new text changes the label's measured size and every
    /// neighbour's position.
    /// </summary>
    public void SetLabel(String classname, String text) {
        Label l = (Label)Utils.FindByClassName(this, classname);
        if (l == null) {
            return;
        }
        l.Text = text;
        Resize();
    }

    /// <summary>
    /// No Resize is done because changing the source does not change the reserved width.
    /// </summary>
    public void SetImage(String classname, String source) {
        Image i = (Image)Utils.FindByClassName(this, classname);
        if (i == null) {
            return;
        }
        i.Source = source;
    }

    public void SetButton(String classname, String text, String backcolor = "", String forecolor = "") {
        TornevioButton l = (TornevioButton)Utils.FindByClassName(this, classname);
        if (l == null) {
            return;
        }
        l.Change(text, backcolor, forecolor);
        Resize();
    }

    /// <summary>
    /// Resize skips hidden elements, so the neighbours close the gap and reopen it when the element
    /// is shown again.
    /// </summary>
    public void SetElementVisible(String classname, Boolean visible) {
        View l = Utils.FindByClassName(this, classname);
        if (l == null) {
            return;
        }
        l.IsVisible = visible;
        Resize();
    }

    public void SetButtonEnabled(String classname, Boolean enabled) {
        TornevioButton l = (TornevioButton)Utils.FindByClassName(this, classname);
        if (l == null) {
            return;
        }
        l.SetEnabled(enabled);
        Resize();
    }
}

#endregion
