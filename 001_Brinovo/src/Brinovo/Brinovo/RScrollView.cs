/*
 * ScrollView with paging and scroll-bar flags and a scroll-end handler. On Android only,
 * InitPaging starts a timer that snaps horizontal scrolling to whole multiples of the view's width
 * after the motion stops.
 */
using System;
using Xamarin.Forms;

namespace Brinovo
{
    public class RScrollView : ScrollView
    {
        public RScrollView()
        {
        }
        public bool Paging { get; set; }
        public bool HideScrollBar { get; set; }
        public EventHandler OnScrollEnd { get; set; }

        /// <summary>
        /// Every 50 ms the timer records ScrollX. A stop is detected when the last two samples
        /// differ but the newest equals the current position. If that position is not on a page
        /// boundary, a 35 ms timer moves halfway to the nearest boundary each tick and jumps
        /// exactly onto it on the tenth tick. Example: width 300 and ScrollX 420 round to 300, so
        /// steps go 360, 330, and so on. The polling timer returns true and never stops.
        /// </summary>
        public void InitPaging()
        {
            if (App.isAndroid)
            {
                Device.StartTimer(TimeSpan.FromMilliseconds(50), () =>
                {
                    if (lpos2 != -100 && lpos1 != -100 && lpos2 != lpos1 && lpos1 == (int)ScrollX)
                    {
                        if (System.Math.Round(ScrollX / Width) * Width != ScrollX)
                        {
                            spos = 0;
                            Device.StartTimer(TimeSpan.FromMilliseconds(35), () =>
                            {
                                // Clearing both remembered positions on each step means the poll
                                // needs two fresh samples before it can detect another stop.
                                lpos2 = -100;
                                lpos1 = -100;
                                spos = spos + 1;
                                if (spos == 10)
                                {
                                    ScrollToAsync(System.Math.Round(ScrollX / Width) * Width, 0, false);
                                }
                                else
                                {
                                    double tr = System.Math.Round(ScrollX / Width) * Width;
                                    tr = ((tr - ScrollX) / 2) + ScrollX;
                                    ScrollToAsync(tr, 0, false);
                                }
                                if (spos == 10)
                                {
                                    return false;
                                }
                                return true;
                            });
                        }
                    }
                    lpos2 = lpos1;
                    lpos1 = (int)ScrollX;
                    return true;
                });

            }
        }

        /// <summary>
        /// spos counts snap steps; lpos1 and lpos2 are the two latest polled positions, with -100
        /// meaning no sample.
        /// </summary>
        private int spos;
        private int lpos1 = -100;
        private int lpos2 = -100;

    }
}
