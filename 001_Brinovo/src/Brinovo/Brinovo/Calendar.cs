/*
 * Draws a month grid with Russian month and weekday names and lets the user pick a day inside
 * optional minimum and maximum dates. Two stacked layouts, al1 and al2, take turns on screen. A
 * month arrow rebuilds the hidden layout for the new month, places it one width off to one side
 * and slides both layouts, while active records which one is visible. The constructor only adds
 * the layouts and the arrows, so SetDate draws the first month. Dates are "dd.MM.yyyy" strings
 * parsed with App.ToDateTime; a valid tap redraws the visible layout and calls OnSelect after half
 * a second.
 */
using System;
using Xamarin.Forms;
using System.Globalization;

namespace Brinovo
{
    public class Calendar : AbsoluteLayout
    {
        double gWidth;
        double gHeight;
        /// <summary>
        /// Selected day as a "dd.MM.yyyy" string, compared directly with each day label's ClassId.
        /// </summary>
        string Date;
        /// <summary>
        /// MinDate and MaxDate are optional bounds; null or empty means no bound on that side.
        /// </summary>
        string MinDate;
        string MaxDate;
        /// <summary>
        /// First day of the month being shown.
        /// </summary>
        DateTime curMonth;
        /// <summary>
        /// Called with the chosen date. It is invoked without a null check, so it must be set
        /// before the user taps a day.
        /// </summary>
        public Action<DateTime> OnSelect;
        /// <summary>
        /// One recognizer shared by every tappable day label, all routed to OnDayClick.
        /// </summary>
        TapGestureRecognizer gest;
        AbsoluteLayout al1;
        AbsoluteLayout al2;
        /// <summary>
        /// 1 while al1 is on screen, 2 while al2 is.
        /// </summary>
        int active;
        /// <summary>
        /// The grid is 7 columns by 8 rows inside a 5-unit margin: a caption row, a weekday row and
        /// six week rows. For example, width 350 gives dx = (350 - 10) / 7 ≈ 48.6.
        /// </summary>
        public Calendar(double width,double height)
        {
            gWidth = width;
            gHeight = height;
            IsClippedToBounds = true;
            curMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            if (Date!="" && Date!=null)
            {
                curMonth = new DateTime(App.ToDateTime(Date).Year, App.ToDateTime(Date).Month, 1);
            }
            gest = new TapGestureRecognizer();
            gest.Tapped += OnDayClick;
            int lx = 5;
            int ly = 5;
            double dx = (gWidth - lx*2) / 7;
            double dy = (gHeight - ly*2) / 8;
            al1 = new AbsoluteLayout();
            al2 = new AbsoluteLayout();

            AbsoluteLayout.SetLayoutBounds(al1, new Rectangle(0, 0, gWidth, gHeight));
            AbsoluteLayout.SetLayoutBounds(al2, new Rectangle(0, 0, gWidth, gHeight));
            // al2 starts one width to the left and is hidden by IsClippedToBounds until a month
            // change slides it in.
            al2.TranslationX = -gWidth;
            Children.Add(al1);
            Children.Add(al2);

            // The arrows are children of the calendar itself, not of al1 or al2, so they stay
            // fixed while the layouts slide. The 40×40 images are centred vertically in the
            // caption row.
            AbsoluteLayout.SetLayoutBounds(Utils.AddImage(this, "backmonth", "b_cap_back.png", 1, OnMonthClick), new Rectangle(lx, ly+ (dy - 40) / 2, 40, 40));
            AbsoluteLayout.SetLayoutBounds(Utils.AddImage(this, "nextmonth", "b_cap_next.png", 1, OnMonthClick), new Rectangle(gWidth - lx - 40, ly + (dy - 40) / 2, 40, 40));
            active = 1;
        }

        /// <summary>
        /// Stores the selection and bounds, moves to the selected day's month when one is given,
        /// then redraws al1.
        /// </summary>
        public void SetDate(string dat,string min,string max)
        {
            Date = dat;
            MinDate = min;
            MaxDate = max;
            if (Date!="" && Date!=null)
            {
                curMonth = new DateTime(App.ToDateTime(Date).Year, App.ToDateTime(Date).Month, 1);
            }
            UpdateCal(al1);
        }

        /// <summary>
        /// Clears the layout and rebuilds the caption, the weekday row and 42 day cells for
        /// curMonth.
        /// </summary>
        void UpdateCal(AbsoluteLayout al)
        {
            al.Children.Clear();
            string[] dn = "Пн,Вт,Ср,Чт,Пт,Сб,Вс".Split(',');
            string[] mn = "Январь,Февраль,Март,Апрель,Май,Июнь,Июль,Август,Сентябрь,Октябрь,Ноябрь,Декабрь".Split(',');
            int lx = 5;
            int ly = 5;
            double dx = (gWidth - lx * 2) / 7;
            double dy = (gHeight - ly * 2) / 8;
            LPLabel l = Utils.AddLabel(al, "caption", "000000", App.FontMedium, FontAttributes.Bold);
            l.Text = mn[curMonth.Month - 1] + " " + curMonth.Year.ToString() + " г.";
            l.VerticalTextAlignment = TextAlignment.Center;
            l.HorizontalTextAlignment = TextAlignment.Center;
            AbsoluteLayout.SetLayoutBounds(l, new Rectangle(lx + 50, ly, gWidth - (lx + 50) * 2, dy));
            DateTime tmdate = new DateTime(curMonth.Year, curMonth.Month, 1);
            // Steps back to the Monday on or before the 1st, then one day further, because every
            // day cell adds a day before use. For a Wednesday 1st: (3 + 6) % 7 = 2, so it steps
            // back 3 days to Sunday, and the first cell becomes Monday. For a Sunday 1st: (0 + 6)
            // % 7 = 6, so it steps back 7 days, and the first cell is the Monday six days earlier.
            tmdate = tmdate.AddDays(-(((int)tmdate.DayOfWeek + 6) % 7) - 1);
            // Row 2 holds the weekday names. Rows 3 to 8 give six weeks (42 days), which covers
            // any month wherever it starts.
            for (int m = 2; m <= 8; m++)
            {
                for (int n = 1; n <= 7; n++)
                {
                    string o = "";
                    if (m == 2)
                    {
                        o = dn[n - 1];
                    }
                    else
                    {
                        tmdate = tmdate.AddDays(1);
                        o = tmdate.Day.ToString();
                    }
                    LPLabel lbl = Utils.AddLabel(al, tmdate.ToString("dd.MM.yyyy"), "616A6B", App.FontSmall, FontAttributes.None);
                    if (m == 2)
                    {
                        lbl.FontAttributes = FontAttributes.Bold;
                    }
                    // Days from neighbouring months keep the grey colour; only days of curMonth
                    // turn black.
                    if (m > 2 && curMonth.Month == tmdate.Month)
                    {
                        lbl.TextColor = Color.FromHex("000000");
                    }
                    lbl.Text = o;
                    lbl.VerticalTextAlignment = TextAlignment.Center;
                    lbl.HorizontalTextAlignment = TextAlignment.Center;

                    if (m>2)
                    {
                        // The light tint marks days from MinDate through MaxDate inclusive. It is
                        // applied only when MinDate is set, and MaxDate then clears it for days
                        // after the maximum.
                        bool fst = false;
                        if (MinDate!="" && MinDate!=null)
                        {
                            if (App.ToDateTime(MinDate).CompareTo(tmdate)<=0)
                            {
                                fst = true;
                            }
                        }
                        if (MaxDate!="" && MaxDate!=null)
                        {
                            if (App.ToDateTime(MaxDate).CompareTo(tmdate)<0)
                            {
                                fst = false;
                            }
                        }
                        if (fst)
                        {
                            lbl.BackgroundColor = Color.FromHex("CBE0FA");
                        }
                        // The selected day's darker tint overrides the range tint.
                        if (lbl.ClassId==Date)
                        {
                            lbl.BackgroundColor = Color.FromHex("B2D0F7");
                        }
                    }

                    if (m>2)
                    {
                        // Today's cell gets a warning image, centred by the (dx - dy) / 2 offset,
                        // and a second label above it. Children added later sit on top, so that
                        // second label takes the tap instead of the covered one.
                        if (lbl.ClassId==DateTime.Now.ToString("dd.MM.yyyy"))
                        {
                            AbsoluteLayout.SetLayoutBounds(Utils.AddImage(al, "warn", "warning.png", 1, null), new Rectangle(lx + (n - 1) * dx + (dx - dy) / 2, ly + (m - 1) * dy, dy, dy));

                            LPLabel lbl2 = Utils.AddLabel(al, tmdate.ToString("dd.MM.yyyy"), "000000", App.FontSmall, FontAttributes.None);
                            lbl2.Text = o;
                            lbl2.VerticalTextAlignment = TextAlignment.Center;
                            lbl2.HorizontalTextAlignment = TextAlignment.Center;

                            AbsoluteLayout.SetLayoutBounds(lbl2, new Rectangle(lx + (n - 1) * dx, ly + (m - 1) * dy, dx, dy));
                            lbl2.GestureRecognizers.Add(gest);
                        } else
                        {
                            lbl.GestureRecognizers.Add(gest);
                        }

                    }

                    // Each cell sits in column n - 1 and row m - 1, offset by the margin.
                    AbsoluteLayout.SetLayoutBounds(lbl, new Rectangle(lx + (n - 1) * dx, ly + (m - 1) * dy, dx, dy));
                }
            }
        }

        /// <summary>
        /// "Back" brings the new month in from the left while the old one leaves to the right;
        /// "next" does the reverse. Each move resets the incoming layout's translation before
        /// redrawing, so it starts fully off screen, and both slides last 250 ms.
        /// </summary>
        void OnMonthClick(object sender,EventArgs e)
        {
            if ((sender as Image).ClassId==("backmonth"))
            {
                curMonth = curMonth.AddMonths(-1);
                if (active==1)
                {
                    active = 2;
                    al2.TranslationX = -gWidth;
                    UpdateCal(al2);
                    al2.TranslateTo(0, 0, 250, Easing.CubicInOut);
                    al1.TranslateTo(gWidth, 0, 250, Easing.CubicInOut);
                }
                else
                {
                    active = 1;
                    al1.TranslationX = -gWidth;
                    UpdateCal(al1);
                    al1.TranslateTo(0, 0, 250, Easing.CubicInOut);
                    al2.TranslateTo(gWidth, 0, 250, Easing.CubicInOut);
                }

            }
            if ((sender as Image).ClassId == ("nextmonth"))
            {
                curMonth = curMonth.AddMonths(1);
                if (active == 1)
                {
                    active = 2;
                    al2.TranslationX = gWidth;
                    UpdateCal(al2);
                    al2.TranslateTo(0, 0, 250, Easing.CubicInOut);
                    al1.TranslateTo(-gWidth, 0, 250, Easing.CubicInOut);
                }
                else
                {
                    active = 1;
                    al1.TranslationX = gWidth;
                    UpdateCal(al1);
                    al1.TranslateTo(0, 0, 250, Easing.CubicInOut);
                    al2.TranslateTo(-gWidth, 0, 250, Easing.CubicInOut);
                }
            }
        }

        /// <summary>
        /// Unlike the tint, an unset bound here allows any day. A tap before MinDate or after
        /// MaxDate is ignored, and days from neighbouring months can be picked without changing
        /// curMonth.
        /// </summary>
        void OnDayClick(object sender,EventArgs e)
        {
            DateTime dat = App.ToDateTime((sender as Label).ClassId);
            bool fst = true;
            if (MinDate != "" && MinDate != null)
            {
                if (App.ToDateTime(MinDate).CompareTo(dat) > 0)
                {
                    fst = false;
                }
            }
            if (MaxDate != "" && MaxDate != null)
            {
                if (App.ToDateTime(MaxDate).CompareTo(dat) < 0)
                {
                    fst = false;
                }
            }
            if (fst)
            {
                Date = (sender as Label).ClassId;
                if (active == 1)
                {
                    UpdateCal(al1);
                } else
                {
                    UpdateCal(al2);
                }
                // OnSelect runs once, 500 ms after the redraw; returning false stops the timer
                // after that single call.
                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
                {
                    OnSelect(dat);
                    return false;
                });
            }
        }
    }
}
