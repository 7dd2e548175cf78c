/*
 * Builds a two-thumb range picker: a rounded frame showing a "from" and a "to" caption with their
 * numbers, and below it two round thumbs joined by a bar. One transparent touch layer on top takes
 * all input. Touch begin picks the nearer thumb, and touch move drags it, recomputes both integers
 * from the thumb positions, updates the number labels and reports the pair to the callback.
 * DeselectOther and UnFocus switch the blue highlight between this control and focused sibling
 * controls in the same parent layout.
 */
using System;
using Xamarin.Forms;

namespace Common
{
    public class TornevioDiapazon : AbsoluteLayout
    {
        /// <summary>
        /// Number labels, one in each half; the drag handler rewrites their text.
        /// </summary>
        RLabel Label1;
        RLabel Label2;

        /// <summary>
        /// Set true when this control takes a touch; DeselectOther only unfocuses siblings whose
        /// flag is set.
        /// </summary>
        public bool IsActive;


        /// <summary>
        /// The order of the Children.Add calls matters: 0 is the frame, 1 to 4 are the caption and
        /// number label pairs, 5 and 6 are the thumbs, 7 is the bar and 8 is the touch layer.
        /// UnFocus reads thumbs and bar by these indices.
        /// </summary>
        public TornevioDiapazon(string prefFrom, string prefTo, int valueFrom, int valueTo, int min, int max, int width, Action<int, int> action, bool onpopup = true)
        {
            WidthRequest = width;
            // The inner width is split into two halves, one for each caption/number pair, each
            // starting 10 in from its half.
            double realwidth = width - 20;
            RFrame fr = new RFrame();
            fr.HasShadow = false;
            fr.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
            if (onpopup)
            {
                fr.BackgroundColor = Color.FromHex(Tools.ColorRenlevexFrame);
            }
            fr.BorderColor = Color.FromHex(Tools.ColorRenlevexGrayText);
            fr.BorderWidth = 1;
            fr.CornerRadius = 20;
            AbsoluteLayout.SetLayoutBounds(fr, new Rectangle(0, 0, width, 50));
            Children.Add(fr);

            WidthRequest = width;
            // The frame is 50 high, but the thumbs sit at y 40 and are 20 high, so the control
            // needs 60.
            HeightRequest = 50 + 10;

            for (int i = 1; i <= 2; i++)
            {
                string txt = prefFrom;
                if (i == 2)
                {
                    txt = prefTo;
                }
                Size size1 = PlatformApp.StringSize(txt, "", Tools.FontSmall, 1000);

                RLabel lbl1 = new RLabel();
                lbl1.FontSize = Tools.FontSmall;
                lbl1.TextColor = Color.FromHex(Tools.ColorRenlevexGrayText);
                lbl1.VerticalTextAlignment = TextAlignment.Center;
                lbl1.Text = txt;
                AbsoluteLayout.SetLayoutBounds(lbl1, new Rectangle((realwidth / 2) * (i - 1) + 10, 0, size1.Width + 10, 50));
                Children.Add(lbl1);

                RLabel lbl3 = new RLabel();
                lbl3.FontSize = Tools.FontSmall;
                lbl3.TextColor = Color.FromHex(Tools.ColorRenlevexText);
                lbl3.Text = valueFrom.ToString();
                lbl3.VerticalTextAlignment = TextAlignment.Center;
                if (i == 2)
                {
                    lbl3.Text = valueTo.ToString();
                }
                // The number starts 5 past the caption's measured width plus its 10 inset and
                // fills the rest of the half.
                AbsoluteLayout.SetLayoutBounds(lbl3, new Rectangle(((realwidth) / 2) * (i - 1) + size1.Width + 15, 0, (realwidth / 2) - size1.Width, 50));
                this.Children.Add(lbl3);
                if (i == 1)
                {
                    Label1 = lbl3;
                }
                if (i == 2)
                {
                    Label2 = lbl3;
                }
            }

            int active = 0;

            AbsoluteLayout fr3 = new AbsoluteLayout();

            Frame fr1 = new Frame();
            fr1.HasShadow = false;
            fr1.BackgroundColor = Color.FromHex(Tools.ColorRenlevexGrayText);
            fr1.CornerRadius = 10;
            int pos1 = 20;
            if ((max - min) > 0)
            {
                // Values map linearly onto x from 20 to width-40. For example, with width 260, min
                // 0, max 100 and valueFrom 25, the result is 25/100*200+20 = 70. If max <= min,
                // the thumbs stay at the ends.
                pos1 = (int)(((double)(valueFrom - min) / (max - min)) * (width - 60) + 20);
            }
            AbsoluteLayout.SetLayoutBounds(fr1, new Rectangle(pos1, 40, 20, 20));
            Children.Add(fr1);

            Frame fr2 = new Frame();
            fr2.HasShadow = false;
            fr2.BackgroundColor = Color.FromHex(Tools.ColorRenlevexGrayText);
            fr2.CornerRadius = 10;
            int pos2 = width - 40;
            if ((max - min) > 0)
            {
                pos2 = (int)(((double)(valueTo - min) / (max - min)) * (width - 60) + 20);
            }
            AbsoluteLayout.SetLayoutBounds(fr2, new Rectangle(pos2, 40, 20, 20));
            Children.Add(fr2);

            fr3.BackgroundColor = Color.FromHex(Tools.ColorRenlevexGrayText);
            // The bar runs from the centre of the left thumb to the centre of the right one, 48
            // down so it is centred on the thumbs.
            AbsoluteLayout.SetLayoutBounds(fr3, new Rectangle(pos1 + 10, 48, pos2 - pos1, 4));
            Children.Add(fr3);

            double StartX = 0;
            double StartPosX = 0;

            // Added last, so it lies above every other child and receives all touches over the
            // full 60-high area.
            LPLabel lbl2 = new LPLabel();
            lbl2.Touch = true;
            lbl2.OnTouchBegin = (sender, p) =>
            {
                DeselectOther();
                fr.BorderColor = Color.FromHex(Tools.ColorRenlevexBlue);
                fr.Refresh();
                fr1.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBlue);
                fr2.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBlue);
                fr3.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBlue);
                active = 0;
                double d1 = Math.Abs((fr1.X + 10) - p.X);
                double d2 = Math.Abs((fr2.X + fr2.TranslationX + 10) - p.X);
                // Only a thumb within 50 of the touch can be grabbed. On a tie, the left thumb
                // wins only if it is away from the left end, so two overlapping thumbs at the
                // start move the right one.
                if (d1 < 50 && (d1 < d2 || (d1 == d2 && fr1.X > 20)))
                {
                    active = 1;
                    StartPosX = fr1.X;
                }
                else if (d2 < 50)
                {
                    active = 2;
                    StartPosX = fr2.X;
                }
                StartX = p.X;
            };
            lbl2.OnTouchMove = (sender, p1, p2) =>
            {
                // With an empty or inverted range, the inverse mapping below would divide by zero
                // or be meaningless, so dragging does nothing.
                if ((max) <= min)
                {
                    return;
                }
                // The left thumb stays at x 20 or more and more than 10 left of the right thumb. A
                // move that breaks this is ignored, so the thumb stays where it last was.
                if ((active == 1) && ((StartPosX + (p2.X - StartX) >= 20) && ((StartPosX + (p2.X - StartX) + 10) < fr2.X)))
                {
                    AbsoluteLayout.SetLayoutBounds(fr1, new Rectangle(StartPosX + (p2.X - StartX), 40, 20, 20));
                }
                // The right thumb stays at width-40 or less and more than 10 right of the left
                // thumb.
                if ((active == 2) && ((StartPosX + (p2.X - StartX) <= width - 40) && ((StartPosX + (p2.X - StartX) - 10) > fr1.X)))
                {
                    AbsoluteLayout.SetLayoutBounds(fr2, new Rectangle(StartPosX + (p2.X - StartX), 40, 20, 20));
                }
                AbsoluteLayout.SetLayoutBounds(fr3, new Rectangle(fr1.X + 10, 48, fr2.X - fr1.X, 4));

                // This inverts the mapping and truncates toward zero. With width 260, min 0, max
                // 100 and the thumb at x 70, the result is 100/200*50 = 25.
                int from = (int)(((double)(max - min) / (width - 60)) * (fr1.X - 20) + min);
                int to = (int)(((double)(max - min) / (width - 60)) * (fr2.X - 20) + min);

                Label1.Text = from.ToString();
                Label2.Text = to.ToString();
                // The callback runs on every move event, even when the values have not changed.
                if (action != null)
                {
                    action(from, to);
                }
            };
            AbsoluteLayout.SetLayoutBounds(lbl2, new Rectangle(0, 0, width, 60));
            Children.Add(lbl2);
        }

        /// <summary>
        /// Only siblings in a parent AbsoluteLayout are checked; other parents skip the loop.
        /// </summary>
        private void DeselectOther()
        {
            IsActive = true;
            if (Parent is AbsoluteLayout)
            {
                foreach (View child in ((AbsoluteLayout)Parent).Children)
                {
                    if (child is TornevioEdit && ((TornevioEdit)child).IsActive && child != this)
                    {
                        ((TornevioEdit)child).UnFocus();
                    }
                    if (child is TornevioDiapazon && ((TornevioDiapazon)child).IsActive && child != this)
                    {
                        ((TornevioDiapazon)child).UnFocus();
                    }
                }
            }
        }

        public void UnFocus()
        {
            ((RFrame)Children[0]).BorderColor = Color.FromHex(Tools.ColorRenlevexGrayText);
            ((RFrame)Children[0]).Refresh();
            // Indices 5, 6 and 7 are the left thumb, right thumb and bar, in the order the
            // constructor added them.
            Children[5].BackgroundColor = Color.FromHex(Tools.ColorRenlevexGrayText);
            Children[6].BackgroundColor = Color.FromHex(Tools.ColorRenlevexGrayText);
            Children[7].BackgroundColor = Color.FromHex(Tools.ColorRenlevexGrayText);
        }
    }
}
