/*
 * Draws a month calendar as a grid of 7 columns by 8 rows and reports the tapped day through
 * OnSelect. Two stacked layers, al1 and al2, take turns as the visible page, and active records
 * which one is showing. A month change redraws the hidden layer for the new month and slides it in
 * while the other layer slides out. SetDate supplies the selected, minimum and maximum dates as
 * text in the cells' dd.MM.yyyy form and draws the first page; until it is called the grid is
 * empty. All day cells share one tap recognizer that leads to OnDayClick.
 */
using System;
using Common;
using Xamarin.Forms;

namespace Common
{
    public class Calendar : AbsoluteLayout
    {
        /// <summary>
        /// Control size given to the constructor; all cell geometry is derived from it.
        /// </summary>
        double gWidth, gHeight;
        /// <summary>
        /// Selected date in the same text form as the cell ClassIds; it is compared with them as
        /// strings.
        /// </summary>
        string Date;
        string MinDate;
        string MaxDate;
        /// <summary>
        /// First day of the month on the visible page; only the arrows and SetDate change it.
        /// </summary>
        DateTime curMonth;

        public Action<DateTime> OnSelect;

        TapGestureRecognizer gest;

        AbsoluteLayout al1;
        AbsoluteLayout al2;
        /// <summary>
        /// 1 when al1 is the visible page, 2 when al2 is.
        /// </summary>
        int active;

        public Calendar(double width,double height)
        {
            gWidth = width;
            gHeight = height;

            // Clipping hides whichever layer is parked one width to the left or right.
            IsClippedToBounds=true;
            curMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            if(Date!=""&&Date!=null) curMonth = new DateTime(Tools.ToDateTime(Date).Year, Tools.ToDateTime(Date).Month, 1);


            gest = new TapGestureRecognizer();
            gest.Tapped += OnDayClick;



            // Face box
            int marginx = 5;
            int marginy = 5;

            // Cell size is the width minus a 5-unit margin on each side split into 7 columns, and
            // the height split the same way into 8 rows. A 310 by 330 control gives cells of about
            // 42.9 by 40. UpdateCal repeats these formulas, so both places must change together.
            double sx = ((gWidth-marginx*2) / 7);
            double sy = ((gHeight-marginy * 2) / 8);

            al1 = new AbsoluteLayout();
            al2 = new AbsoluteLayout();
            AbsoluteLayout.SetLayoutBounds(al1, new Rectangle(0, 0, gWidth, gHeight));
            AbsoluteLayout.SetLayoutBounds(al2, new Rectangle(0, 0, gWidth, gHeight));
            // al2 starts parked one width to the left, out of view.
            al2.TranslationX=-gWidth;
            this.Children.Add(al1);
            this.Children.Add(al2);

            // The arrows are added after both layers, so they sit above them and stay in place
            // while the pages slide. Each 40 by 40 image is centered vertically in the caption
            // row.
            var elim_3 = Utils.AddImage(this, "backmonth", "b_cap_back.png", 1, OnMonthClick);
            AbsoluteLayout.SetLayoutBounds(elim_3, new Rectangle(marginx, marginy + (sy - 40) / 2, 40, 40));


            var elim_4 = Utils.AddImage(this, "nextmonth", "b_cap_next.png", 1, OnMonthClick);
            AbsoluteLayout.SetLayoutBounds(elim_4, new Rectangle(gWidth - marginx - 40, marginy + (sy - 40) / 2, 40, 40));


            active = 1;
        }

        public void SetDate( string dat, string min, string max)
        {
            Date = dat;
            MinDate = min;
            MaxDate = max;
            if(Date!=""&&Date!=null) curMonth = new DateTime(Tools.ToDateTime(Date).Year, Tools.ToDateTime(Date).Month, 1);
            UpdateCal(al1);
        }



        void UpdateCal(AbsoluteLayout al)
        {
            // Надо удалить
            al.Children.Clear();

            string wdays = "Пн,Вт,Ср,Чт,Пт,Сб,Вс";

            string scaption = "Январь,Февраль,Март,Апрель,Май,Июнь,Июль,Август,Сентябрь,Октябрь,Ноябрь,Декабрь";


            int marginx = 5;
            int marginy = 5;

            double sx = ((gWidth - marginx * 2) / 7);
            double sy = ((gHeight - marginy * 2) / 8);

            // Caption month
            var Caption = Utils.AddLabel(al, "caption", "000000", Tools.FontMedium, FontAttributes.Bold);
            // The month name is picked by Month - 1 from the comma list and followed by the year
            // and an abbreviation.
            Caption.Text = scaption.Split(',')[curMonth.Month - 1] + " " + curMonth.Year.ToString() + " г.";
            Caption.VerticalTextAlignment =TextAlignment.Center;
            Caption.HorizontalTextAlignment =TextAlignment.Center;
            AbsoluteLayout.SetLayoutBounds(Caption, new Rectangle(marginx + 50, marginy, gWidth - (marginx + 50) * 2, sy));

            DateTime cdate = new DateTime(curMonth.Year, curMonth.Month, 1);

            // Steps back to the day before the Monday on or before the 1st, because the loop adds
            // a day before drawing every cell. DayOfWeek counts Sunday as 0, so (d + 6) % 7 gives
            // a Monday-based index. A month starting on Wednesday (3) gives 2, plus one makes 3
            // days back to a Sunday, and the first cell then shows Monday.
            cdate = cdate.AddDays(-(((int)cdate.DayOfWeek + 6) % 7) - 1);


            // Row 1 is the caption, row 2 holds the weekday names, and rows 3 to 8 hold six weeks
            // (42 days), enough for any month.
            for (int i = 2; i <= 8; i++)
            {
                for (int j = 1; j <= 7; j++)
                {
                    string day= "";
                    if (i == 2)
                        day = wdays.Split(',')[j - 1];
                    else
                    {
                        cdate = cdate.AddDays(1);
                        day = cdate.Day.ToString();
                    }

                    // Header cells also receive cdate as their key, the day before the first shown
                    // date, but they never get a tap recognizer.
                    var el= Utils.AddLabel(al, cdate.ToString("dd.MM.yyyy"), "616A6B", Tools.FontSmall);

                    if (i == 2) el.FontAttributes = FontAttributes.Bold;
                    

                    // Check active day
                    if (i > 2&&curMonth.Month==cdate.Month) el.TextColor = Color.FromHex("000000");
                    el.Text = day;
                    el.VerticalTextAlignment = TextAlignment.Center;
                    el.HorizontalTextAlignment = TextAlignment.Center;


                    if (i > 2)
                    {
                        bool ok = false;
                        // A day is shaded only when MinDate is set and the day is not before it,
                        // and MaxDate, if set, is not before the day. The selected day then gets
                        // the darker shade on top.
                        if (MinDate != "" && MinDate != null) { if(Tools.ToDateTime(MinDate).CompareTo(cdate)<=0) ok = true; }
                        if (MaxDate != "" && MaxDate != null) { if (Tools.ToDateTime(MaxDate).CompareTo(cdate)<0) ok = false; }
                        if (ok) el.BackgroundColor = Color.FromHex("CBE0FA");

                        if (el.ClassId == Date) el.BackgroundColor = Color.FromHex("B2D0F7");
                    }

                    if (i > 2)
                    {
                        // Today's cell gets a warning image and a second label drawn over it with
                        // the same date key. The tap goes to that top label, and the plain label
                        // underneath gets no recognizer.
                        if (el.ClassId == DateTime.Now.ToString("dd.MM.yyyy"))
                        {

                            var elimw = Utils.AddImage(al, "warn", "warning.png", 1, null);
                            // The image is a square of row height, centered horizontally in the
                            // cell.
                            AbsoluteLayout.SetLayoutBounds(elimw, new Rectangle(marginx + (j - 1) * sx + (sx - sy) / 2, marginy + (i - 1) * sy, sy, sy));

                            var el2 = Utils.AddLabel(al, cdate.ToString("dd.MM.yyyy"), "000000", Tools.FontSmall);
                            el2.Text = day;
                            el2.VerticalTextAlignment = TextAlignment.Center;
                            el2.HorizontalTextAlignment = TextAlignment.Center;
                            AbsoluteLayout.SetLayoutBounds(el2, new Rectangle(marginx + (j - 1) * sx, marginy + (i - 1) * sy, sx, sy));
                            el2.GestureRecognizers.Add(gest);
                        }
                        else
                        {
                            el.GestureRecognizers.Add(gest);

                        }
                    }

                    AbsoluteLayout.SetLayoutBounds(el, new Rectangle(marginx + (j - 1) * sx, marginy + (i - 1) * sy, sx, sy));
                }

            }
   

        }

        private void OnMonthClick(object sender, EventArgs e)
        {

            if (((Image)sender).ClassId == "backmonth")
            {
                curMonth = curMonth.AddMonths(-1);
   
  
                // Going back, the incoming layer is parked one width to the left, and both layers
                // slide right over 250 ms. Going forward mirrors this from the right.
                if (active == 1)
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

            if (((Image)sender).ClassId == "nextmonth")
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

        private void OnDayClick(object sender, EventArgs e)
        {
            // The tapped label's ClassId is the cell date; header labels never reach here because
            // they carry no recognizer.
            DateTime dt = Tools.ToDateTime(((Label)sender).ClassId);

            // Here an unset MinDate or MaxDate does not block a day, and days outside the shown
            // month can be picked too.
            bool ok = true;
            // Check min
            if (MinDate != "" && MinDate != null) { if (Tools.ToDateTime(MinDate).CompareTo(dt) > 0) ok = false; }
            if (MaxDate != "" && MaxDate != null) { if (Tools.ToDateTime(MaxDate).CompareTo(dt) < 0)  ok = false;}


            if (ok)
            {
                Date = ((Label)sender).ClassId;
                // Redraws only the visible layer so the new selection shading appears at once.
                if (active == 1) UpdateCal(al1);
                else UpdateCal(al2);

                // The timer callback returns false, so it fires once, 500 ms later. OnSelect is
                // called without a null check and must be assigned.
                Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>{
                    OnSelect(dt); return false;});
            }

        }






    }
}
