/*
 * Shows a modal grid menu over the given AbsoluteLayout. About 100 ms after the call it builds a
 * translucent full-screen overlay holding a white centred frame, with an image, caption and
 * transparent button for each dictionary entry, three per row, plus a cancel button. Tapping an
 * entry passes its caption to the callback and removes the overlay, while cancel only removes it.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Common
{
    public partial class Tools
    {

        public static void PopupMenu(AbsoluteLayout main,List<Dictionary<string, object>> mnu, Action<string> al)
        {
            Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(100), () => {
                AbsoluteLayout mnup = new AbsoluteLayout
                {
                    Opacity = 0,
                    BackgroundColor = Color.FromRgba(0, 0, 0, 60)
                };

                Frame frBlock = new Frame();

                AbsoluteLayout.SetLayoutBounds(mnup, new Rectangle(0, 0, Width, Height));

                int w = Width - 40;
                // cs is the icon size: 70% of one column's width, with the column width found by
                // integer division. For example, Width 400 gives w = 360 and cs = 84.
                double cs = (w / 3) * 0.7;
                // The row count is the ceiling of Count/3, so 7 entries give 2 + 1 = 3 rows.
                int h1 = ((mnu.Count / 3));
                if(mnu.Count % 3 > 0)
                {
                    h1++;
                }
                // The frame adds 80 for the top padding and the cancel area, plus cs+40 for each
                // row. With cs = 84 and 3 rows that is 452, and the frame is centred on screen.
                double hg = 80 + (cs + 40) * h1;
                Rectangle frl = new Rectangle((Width - w) / 2, (Height - hg) / 2, w, hg);
                AbsoluteLayout.SetLayoutBounds(frBlock, frl);

                frBlock.BackgroundColor = Color.FromHex("FFFFFF");
                frBlock.HasShadow = true;

                mnup.Children.Add(frBlock);

                int k1 = 0;
                int k2 = 1;
                foreach (Dictionary<string, object> vr in mnu)
                {
                    // k1 is the column (1 to 3) and k2 the row, starting at 1. The column wraps to
                    // 1 and the row advances after every third entry.
                    k1++;
                    if (k1 > 3)
                    {
                        k1 = 1;
                        k2++;
                    }
                    Rectangle rct = new Rectangle((double)(frl.Left + (w / 3) * (k1 - 1)), (double)(frl.Top + 20 + (k2 - 1) * (cs + 30)), w / 3, cs + 40);
                    Image img = new Image();
                    // The cast uses ImageSource's conversion from string, so the "image" value is
                    // read as a source path.
                    img.Source = (ImageSource)DicValueString(vr,"image");
                    AbsoluteLayout.SetLayoutBounds(img, new Rectangle(rct.Left + ((w / 3) - cs + 10) / 2, rct.Top + 5, cs - 10, cs - 10));
                    mnup.Children.Add(img);

                    LPLabel ll = new LPLabel();
                    ll.Text = DicValueString(vr, "caption");
                    ll.TextColor = Color.Black;
                    ll.HorizontalTextAlignment = TextAlignment.Center;
                    ll.FontSize = FontSmall2;
                    AbsoluteLayout.SetLayoutBounds(ll, new Rectangle(rct.Left + 10, rct.Top + cs + 5, rct.Width - 20, 40));
                    mnup.Children.Add(ll);

                    Button btnv = new Button
                    {
                        BackgroundColor = Color.Transparent
                    };
                    AbsoluteLayout.SetLayoutBounds(btnv, rct);
                    // The caption is what the callback receives, so entries with the same caption
                    // cannot be told apart.
                    btnv.ClassId = DicValueString(vr, "caption");
                    btnv.Clicked += (sender, e) =>
                    {
                        // The callback runs before the overlay is removed.
                        al.Invoke(btnv.ClassId);
                        main.Children.Remove(mnup);
                    };
                    mnup.Children.Add(btnv);
                }

                Button btn = new Button
                {
                    BackgroundColor = Color.Transparent,
                    Text = "Отменить",
                    TextColor = Color.FromHex(ColorRight),
                    FontSize = FontMedium
                };
                AbsoluteLayout.SetLayoutBounds(btn, new Rectangle(frl.Left + ((w - 200) / 2), frl.Top + hg - 60, 200, 50));
                btn.Clicked += (sender, e) =>
                {
                    main.Children.Remove(mnup);
                };
                mnup.Children.Add(btn);
                main.Children.Add(mnup);

                // The overlay was created at opacity 0, so it fades in over 250 ms.
                mnup.FadeTo(1, 250);

                // Returning false stops the timer after this single run.
                return false;
            });
        }

    }
}
