/*
 * A scroll view that lays out its content by hand: each Child* call places a view at the running
 * cursor (ChildX, ChildY) on an AbsoluteLayout, then moves the cursor by the view's requested
 * height, or by its width when the orientation is horizontal. The content holds two stacked
 * layers, with frame backgrounds below and everything else above. ChildInit creates them lazily,
 * and they are resized after each addition so the scrollable extent matches the cursor. FrameStart
 * and FrameEnd bracket a group of additions to draw a rounded panel behind them, and rows added
 * while a frame is open are indented. Every added view is also recorded with its rectangle, so
 * that after InitChildScroll, rows outside the viewport can be detached and later re-attached as
 * the user scrolls. On Android, InitPaging adds a timer that eases a horizontal scroll that
 * stopped between pages onto the nearest page boundary.
 */
using System;
using Xamarin.Forms;

namespace Common
{
    /// <summary>
    /// RScrollView
    /// </summary>
    public class RScrollView : ScrollView
    {
        /// <summary>
        /// Bookkeeping for one added view: rect is the position it was given when added, and
        /// isAdded says whether it is currently attached to a layer.
        /// </summary>
        private class listitem
        {
            public View view { get; set; }
            public Rectangle rect { get; set; }
            public bool isAdded { get; set; }
            public double scrollX { get; set; }
            public double scrollY { get; set; }
        }
        /// <summary>
        /// Tick counter for the snapping timer started in InitPaging; that timer stops on its tenth
        /// tick.
        /// </summary>
        private int spos;
        /// <summary>
        /// The two most recent ScrollX samples from the InitPaging poll, newest in lpos1; -100
        /// marks that no sample has been taken yet.
        /// </summary>
        private int lpos1 = -100;
        private int lpos2 = -100;

        /// <summary>
        /// Placement cursor for the next child; ChildAdd, ChildAddSpace and ChildClear move or
        /// reset it, and callers may also set it directly.
        /// </summary>
        public int ChildX;
        public int ChildY;

        public bool Paging { get; set; }
        public bool HideScrollBar { get; set; }
        public EventHandler OnScrollEnd { get; set; }

        /// <summary>
        /// Android paging fix
        /// </summary>
        public void InitPaging()
        {
            if (Tools.isAndroid)
            {
                // Polls every 50 ms for as long as the view lives, since the callback always
                // returns true. A snap starts when the two stored samples differ (the view was
                // moving), the newest equals the current ScrollX (it has stopped) and ScrollX is
                // not a multiple of Width.
                Device.StartTimer(TimeSpan.FromMilliseconds(50), () =>
                {
                    if (lpos2 != -100 && lpos1 != -100 && lpos2 != lpos1 && lpos1 == (int)ScrollX && Math.Round(ScrollX / Width) * Width != ScrollX)
                    {
                        spos = 0;
                        // Each 35 ms tick moves halfway toward the nearest page, and the tenth
                        // tick jumps straight onto it and returns false to stop. Example: Width
                        // 400 and ScrollX 520 give target round(1.3)*400 = 400, so the first tick
                        // scrolls to (400-520)/2+520 = 460, the next to 430, and so on.
                        Device.StartTimer(TimeSpan.FromMilliseconds(35), () =>
                        {
                            // Clearing the sample history means the outer check needs two fresh
                            // samples before it can start another snap.
                            lpos2 = -100;
                            lpos1 = -100;
                            spos++;
                            if (spos == 10) ScrollToAsync(Math.Round(ScrollX / Width) * Width, 0, false);
                            else
                            {
                                double pos = Math.Round(ScrollX / Width) * Width;
                                pos = (pos - ScrollX) / 2 + ScrollX;
                                ScrollToAsync(pos, 0, false);
                            }

                            return spos != 10;
                        });
                    }
                    lpos2 = lpos1;
                    lpos1 = (int)ScrollX;
                    return true;
                });
            }
        }

        /// <summary>
        /// Detaches each recorded view whose rectangle lies wholly above or below the visible band
        /// ScrollY..ScrollY+Height, and re-attaches each detached view that overlaps the band;
        /// nested RScrollView items are never touched. Example: with ScrollY 0 and Height 600, a
        /// row at Y 700 with height 50 is removed because 700 &gt; 600; after scrolling to 200 the
        /// band is 200..800, the row overlaps it and is added back.
        /// </summary>
        public void ChildScrollProcess()
        {
            if (gList == null) return;
            // Remembering this position lets the Scrolled handler skip passes until the view has
            // moved more than 50 units.
            lscrl = ScrollY;
            double scrlytop = ScrollY;
            double scrlybottom = ScrollY + Height;
            for (int i = 1; i <= gList.Count; i++)
            {
                if (gList[i - 1].isAdded)
                {
                    if (!(gList[i - 1].view is RScrollView))
                    {
                        if (gList[i - 1].rect.Y > scrlybottom || gList[i - 1].rect.Y + gList[i - 1].rect.Height < scrlytop)
                        {
                            if (gList[i - 1].view is Frame)
                                gFrameLayer.Children.Remove(gList[i - 1].view);
                            else
                                gMainLayer.Children.Remove(gList[i - 1].view);
                            ((AbsoluteLayout)Content).Children.Remove(gList[i - 1].view);
                            gList[i - 1].isAdded = false;
                        }
                    }
                }
                // Runs after the removal step, so an item detached just above is tested here too;
                // it cannot be re-added in the same pass, because the two conditions exclude each
                // other.
                if (!gList[i - 1].isAdded)
                {
                    if (!(gList[i - 1].view is RScrollView))
                    {
                        if (gList[i - 1].rect.Y <= scrlybottom && gList[i - 1].rect.Y + gList[i - 1].rect.Height > scrlytop)
                        {
                            // Re-attached views go to the end of their layer's children, so they
                            // draw above views that stayed attached.
                            if (gList[i - 1].view is Frame)
                                gFrameLayer.Children.Add(gList[i - 1].view);
                            else
                                gMainLayer.Children.Add(gList[i - 1].view);
                            gList[i - 1].isAdded = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// gMainLayer holds the ordinary rows; gFrameLayer sits beneath it and holds Frame views
        /// and panel backgrounds. gFrame or gFrameS is non-null only between FrameStart and
        /// FrameEnd, and the open-frame checks across the class test exactly that. gFrameTop is the
        /// panel's top edge.
        /// </summary>
        public AbsoluteLayout gMainLayer;
        private AbsoluteLayout gFrameLayer;
        private ShadowFrame gFrame;
        private Frame gFrameS;
        private double gFrameTop;
        private bool gChildScroll;
        private double lscrl;
        /// <summary>
        /// Every view added through ChildAdd, in order, whether or not it is currently attached;
        /// ChildCount and ChildAt index into it.
        /// </summary>
        private System.Collections.Generic.List<listitem> gList;

        /// <summary>
        /// Must be called before rows are added if ChildAdd is to leave off-screen rows detached
        /// from the start. The handler runs ChildScrollProcess only after the scroll position moves
        /// more than 50 units from the last pass.
        /// </summary>
        public void InitChildScroll()
        {
            gChildScroll = true;
            Scrolled += (sender, e) =>
            {
                if (Math.Abs(e.ScrollY - lscrl) > 50) ChildScrollProcess();
            };
        }

        /// <summary>
        /// FrameStart
        /// </summary>
        /// <param name="color">color=null ==> shadowFrame. Other color</param>
        /// <param name="onframe">Color is ColorRenlevexFrame.</param>
        public void FrameStart(string color = null, bool onframe = false)
        {
            // With no color the panel background is a ShadowFrame in the theme colors; otherwise
            // it is a plain Frame whose color string goes through Color.FromHex. Only the
            // background is created here, and FrameEnd gives it its size.
            ChildInit();

            gFrame = null;
            gFrameS = null;
            if (color == null)
            {
                gFrame = new ShadowFrame
                {
                    CornerRadius = 20,
                    HasShadow = false,
                    ShadowBorderFor = 10,
                    ShadowRadius = 13,
                    ShadowOffsetX = 0,
                    ShadowOffsetY = 0,
                    ShadowColor = Utils.ColorDarker(Tools.ColorRenlevexFrame, 10),
                    BackgroundColor = Tools.ColorRenlevexBackground
                };
                if (onframe) gFrame.BackgroundColor = Tools.ColorRenlevexFrame;
                gFrame.FrameColor = Tools.ColorRenlevexFrame;
                gFrameLayer.Children.Add(gFrame);
            }
            else
            {
                gFrameS = new Frame
                {
                    BackgroundColor = Color.FromHex(color),
                    HasShadow = false,
                    CornerRadius = 20
                };
                gFrameLayer.Children.Add(gFrameS);
            }

            //padding
            ChildY += 10;
            // The panel starts 10 below the cursor and its content 10 further down, so the first
            // row inside sits 20 below the previous content.
            gFrameTop = ChildY;
            ChildY += 10;   //padding

            ((AbsoluteLayout)Content).HeightRequest = ChildY;
            gFrameLayer.HeightRequest = ChildY;
            gMainLayer.HeightRequest = ChildY;
        }

        /// <summary>
        /// FrameStatus
        /// </summary>
        /// <param name="status">Caption</param>
        /// <param name="statuscolor">Color</param>
        public void FrameStatus(string status, string statuscolor)
        {
            // Draws a status pill at the top right of the open panel, so it must be called after
            // FrameStart, which sets gFrameTop. The pill is the measured text width plus 40 wide
            // and 40 high, and starts 5 above the panel edge so it overlaps the border. These
            // views go straight into gMainLayer without a gList record, so they do not move the
            // cursor and child scrolling never detaches them.
            var lFrame = new Frame
            {
                CornerRadius = 20,
                BackgroundColor = Color.FromHex(statuscolor),
                HasShadow = false
            };
            gMainLayer.Children.Add(lFrame);

            double s = PlatformApp.StringSize(status, "", Tools.FontSmall, 1000).Width + 40;
            AbsoluteLayout.SetLayoutBounds(lFrame, new Rectangle((Tools.Width - 5) - s, gFrameTop - 5, s, 40));

            var lLabel = new RLabel
            {
                Text = status,
                FontSize = Tools.FontSmall,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };
            AbsoluteLayout.SetLayoutBounds(lLabel, new Rectangle((Tools.Width - 5) - s, gFrameTop - 5, s, 40));
            gMainLayer.Children.Add(lLabel);
        }

        /// <summary>
        /// FrameEnd
        /// </summary>
        public void FrameEnd()
        {
            // Sizes the panel from gFrameTop to 10 below the cursor, across the width less 10 on
            // each side. The shadow frame is grown by ShadowBorderFor on every side to give its
            // shadow room. Example: gFrameTop 110, ChildY 300, border 10 and Tools.Width 400 give
            // a shadow rect at (0, 100) sized 400 by 220.
            if (gFrame != null) AbsoluteLayout.SetLayoutBounds(gFrame, new Rectangle(10 - gFrame.ShadowBorderFor, gFrameTop - gFrame.ShadowBorderFor, Tools.Width - 20 + (gFrame.ShadowBorderFor * 2d), (ChildY - gFrameTop) + 10 + (gFrame.ShadowBorderFor * 2)));
            if (gFrameS != null) AbsoluteLayout.SetLayoutBounds(gFrameS, new Rectangle(10, gFrameTop, Tools.Width - 20, (ChildY - gFrameTop) + 10));
            // Clearing both references closes the frame, so later rows lose the 20 indent.
            gFrame = null;
            gFrameS = null;

            ChildY += 20; //padding
            ((AbsoluteLayout)Content).HeightRequest = ChildY;
            gFrameLayer.HeightRequest = ChildY;
            gMainLayer.HeightRequest = ChildY;
        }

        /// <summary>
        /// ChildInit
        /// </summary>
        private void ChildInit()
        {
            // Content must be an AbsoluteLayout, because every method here casts it to one. The
            // two layers start at screen size and are resized as children are added.
            if (Content == null)
            {
                var alayout = new AbsoluteLayout();
                Content = alayout;
            }

            if (gFrameLayer == null)
            {
                gFrameLayer = new AbsoluteLayout();
                gMainLayer = new AbsoluteLayout();
                AbsoluteLayout.SetLayoutBounds(gFrameLayer, new Rectangle(0, 0, Tools.Width, Tools.Height));
                AbsoluteLayout.SetLayoutBounds(gMainLayer, new Rectangle(0, 0, Tools.Width, Tools.Height));
                ((AbsoluteLayout)Content).Children.Add(gFrameLayer);
                ((AbsoluteLayout)Content).Children.Add(gMainLayer);
            }
        }

        /// <summary>
        /// ChildAdd
        /// </summary>
        /// <param name="vi"></param>
        /// <param name="left"></param>
        public void ChildAdd(View vi, int left = 0)
        {
            // The view is positioned and the cursor advanced using its WidthRequest and
            // HeightRequest, so the caller must set both before the call.
            ChildInit();
            // A positive left replaces ChildX, which in vertical mode lasts only for this view
            // because the cursor returns to 0 afterwards; inside an open frame another 20 is
            // added.
            if (left > 0) ChildX = left;
            if (gFrame != null || gFrameS != null) ChildX += 20;

            AbsoluteLayout.SetLayoutBounds(vi, new Rectangle(ChildX, ChildY, vi.WidthRequest, vi.HeightRequest));

            if (gList == null) gList = new System.Collections.Generic.List<listitem>();
            // Falls back to HeightRequest and then to the screen height when the view has not been
            // laid out yet.
            double gHeight = Height;
            if (gHeight <= 0) gHeight = HeightRequest;
            if (gHeight <= 0) gHeight = Tools.Height;
            bool _isAdded = true;
            // With child scrolling on, a row is attached now only if it starts above the bottom of
            // the visible area; nested RScrollView items are always attached.
            if (gChildScroll) _isAdded = ChildY < gHeight + ScrollY || vi is RScrollView;
            gList.Add(new listitem { view = vi, rect = new Rectangle(ChildX, ChildY, vi.WidthRequest, vi.HeightRequest), isAdded = _isAdded });

            if (_isAdded)
            {
                if (vi is Frame)
                    gFrameLayer.Children.Add(vi);
                else
                    gMainLayer.Children.Add(vi);
            }

            // Vertical mode stacks downward and grows the content and both layers to the new
            // ChildY. Horizontal mode advances rightward and widens them to ChildX, never narrower
            // than the screen.
            if (Orientation == ScrollOrientation.Vertical)
            {
                ChildX = 0; ChildY += (int)vi.HeightRequest;
                ((AbsoluteLayout)Content).HeightRequest = ChildY;
                gFrameLayer.HeightRequest = ChildY;
                gMainLayer.HeightRequest = ChildY;
                AbsoluteLayout.SetLayoutBounds(gFrameLayer, new Rectangle(0, 0, Tools.Width, ChildY));
                AbsoluteLayout.SetLayoutBounds(gMainLayer, new Rectangle(0, 0, Tools.Width, ChildY));
                AbsoluteLayout.SetLayoutBounds(Content, new Rectangle(0, 0, Tools.Width, ChildY));
            }
            else
            {
                ChildX += (int)vi.WidthRequest;
                int iwidth = Tools.Width;
                if (ChildX > iwidth) iwidth = ChildX;
                AbsoluteLayout.SetLayoutBounds(gFrameLayer, new Rectangle(0, 0, iwidth, HeightRequest));
                AbsoluteLayout.SetLayoutBounds(gMainLayer, new Rectangle(0, 0, iwidth, HeightRequest));
                AbsoluteLayout.SetLayoutBounds(Content, new Rectangle(0, 0, iwidth, HeightRequest));
                ((AbsoluteLayout)Content).WidthRequest = iwidth;
                gFrameLayer.WidthRequest = iwidth;
                gMainLayer.WidthRequest = iwidth;
            }
        }

        /// <summary>
        /// ChildAddSeparator
        /// </summary>
        /// <param name="margin"></param>
        public void ChildAddSeparator(double margin)
        {
            var lLay = new AbsoluteLayout
            {
                HeightRequest = 5,
                WidthRequest = Tools.Width
            };

            var lSep = new AbsoluteLayout();
            if (gFrame != null || gFrameS != null)
                AbsoluteLayout.SetLayoutBounds(lSep, new Rectangle(10 + margin, 2, Tools.Width - 60 - (margin * 2), 1));
            else
                AbsoluteLayout.SetLayoutBounds(lSep, new Rectangle(10 + margin, 2, Tools.Width - 20 - (margin * 2), 1));
            lSep.BackgroundColor = Color.FromHex(Tools.ColorRenlevexSeparator);
            lLay.Children.Add(lSep);

            ChildAdd(lLay);
        }

        /// <summary>
        /// ChildAddSpace
        /// </summary>
        /// <param name="space"></param>
        public void ChildAddSpace(double space = 10)
        {
            // Moves the cursor without recording a view, and ChildRemove passes a negative amount
            // to pull the extent back. In horizontal mode the layers are given a height of 50.
            ChildInit();

            if (Orientation == ScrollOrientation.Horizontal)
            {
                ChildX += (int)space;
                int iwidth = Tools.Width;
                if (ChildX > iwidth) iwidth = ChildX;
                ((AbsoluteLayout)Content).WidthRequest = iwidth;
                gFrameLayer.WidthRequest = iwidth;
                gMainLayer.WidthRequest = iwidth;
                AbsoluteLayout.SetLayoutBounds(gFrameLayer, new Rectangle(0, 0, iwidth, 50));
                AbsoluteLayout.SetLayoutBounds(gMainLayer, new Rectangle(0, 0, iwidth, 50));
            }
            else
            {
                ChildY += (int)space;
                ((AbsoluteLayout)Content).HeightRequest = ChildY;
                gFrameLayer.HeightRequest = ChildY;
                gMainLayer.HeightRequest = ChildY;
                AbsoluteLayout.SetLayoutBounds(gFrameLayer, new Rectangle(0, 0, gFrameLayer.WidthRequest, ChildY));
                AbsoluteLayout.SetLayoutBounds(gMainLayer, new Rectangle(0, 0, gMainLayer.WidthRequest, ChildY));
            }
        }

        /// <summary>
        /// ChildAddKeyValue
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="ots"></param>
        /// <param name="valuealign"></param>
        /// <param name="keycolor"></param>
        /// <param name="valuecolor"></param>
        public void ChildAddKeyValue(string key, string value, double ots, TextAlignment valuealign = TextAlignment.Start, string keycolor = "", string valuecolor = "")
        {
            // Builds a two-column row: the key in a column ots wide, and the value filling the
            // rest after a 5 gap. lStyle stays empty, so both labels take the style helpers'
            // result for an empty style, and the colors default to the theme text color.
            var lLay = new AbsoluteLayout();
            string lStyle = "";
            if (keycolor == "") keycolor = Tools.ColorRenlevexText;
            if (valuecolor == "") valuecolor = Tools.ColorRenlevexText;

            //key
            var lLabel = new RLabel
            {
                Text = key,
                FontSize = Tools.FontSizeFromStyle(lStyle),
                FontAttributes = Tools.FontAttributesFromStyle(lStyle),
                TextColor = Color.FromHex(keycolor),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center
            };
            // Inside a frame the key starts at 20 instead of 10, and the value column is 20
            // narrower.
            if (gFrame != null || gFrameS != null)
            {
                var lsize = PlatformApp.StringSize(key, lStyle, lLabel.FontSize, ots);
                AbsoluteLayout.SetLayoutBounds(lLabel, new Rectangle(20, 0, ots, lsize.Height));
                lLay.HeightRequest = lsize.Height;
            }
            else
            {
                var lsize = PlatformApp.StringSize(key, lStyle, lLabel.FontSize, ots);
                AbsoluteLayout.SetLayoutBounds(lLabel, new Rectangle(10, 0, ots, lsize.Height));
                lLay.HeightRequest = lsize.Height;
            }
            lLay.Children.Add(lLabel);

            //value
            var lValue = new RLabel
            {
                Text = value,
                FontSize = Tools.FontSizeFromStyle(lStyle),
                FontAttributes = Tools.FontAttributesFromStyle(lStyle),
                TextColor = Color.FromHex(valuecolor),
                HorizontalTextAlignment = valuealign,
                VerticalTextAlignment = TextAlignment.Center
            };
            if (gFrame != null || gFrameS != null)
            {
                // Example: Tools.Width 400 and ots 120 inside a frame put the value at X 145 with
                // width 400-40-120-5 = 235; outside a frame it sits at 135 with width 255.
                var lsize = PlatformApp.StringSize(value, lStyle, lValue.FontSize, (Tools.Width - 40) - ots - 5);
                AbsoluteLayout.SetLayoutBounds(lValue, new Rectangle(20 + ots + 5, 0, Tools.Width - 40 - ots - 5, lsize.Height));
                if (lLay.HeightRequest < lsize.Height) lLay.HeightRequest = lsize.Height;
            }
            else
            {
                var lsize = PlatformApp.StringSize(value, lStyle, lValue.FontSize, (Tools.Width - 20) - ots - 5);
                AbsoluteLayout.SetLayoutBounds(lValue, new Rectangle(10 + ots + 5, 0, Tools.Width - 20 - ots - 5, lsize.Height));
                if (lLay.HeightRequest < lsize.Height) lLay.HeightRequest = lsize.Height;
            }
            lLay.Children.Add(lValue);

            //finish
            if (lLay.HeightRequest < 30) lLay.HeightRequest = 30;
            lLay.WidthRequest = Tools.Width;
            ChildAdd(lLay);
        }

        /// <summary>
        /// ChildAddLabel
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="style"></param>
        /// <param name="color"></param>
        /// <param name="align"></param>
        /// <param name="rightimage"></param>
        /// <param name="imageclick"></param>
        public Label ChildAddLabel(string caption, string style, string color, TextAlignment align = TextAlignment.Start, string rightimage = null, Action imageclick = null)
        {
            // Returns the label so the caller can change it later. imageclick is attached to the
            // label and, when rightimage is given, to the image as well.
            var lLay = new AbsoluteLayout();
            var lLabel = new RLabel
            {
                Text = caption,
                FontSize = Tools.FontSizeFromStyle(style),
                FontAttributes = Tools.FontAttributesFromStyle(style),
                TextColor = Color.FromHex(color),
                HorizontalTextAlignment = align,
                VerticalTextAlignment = TextAlignment.Center
            };
            if (imageclick != null)
            {
                var TapGestureRecognizer = new TapGestureRecognizer();
                TapGestureRecognizer.Tapped += (o, e) => { imageclick(); };
                lLabel.GestureRecognizers.Add(TapGestureRecognizer);
            }

            // w is the usable row width, 40 less inside a frame; the caption is measured in w less
            // 20 of padding and less the room taken by the image.
            int padding = 10;
            int w = Tools.Width;
            if (gFrame != null || gFrameS != null) w = w - 40;
            int wl = w - (padding * 2);
            double l = 0, wi = 0, padimage = 0;
            if (rightimage != null && rightimage != "")
            {
                // The image is a square 1.4 times the height of a measured line of text, with a 5
                // gap before it.
                wi = PlatformApp.StringSize("999", style, lLabel.FontSize, wl).Height * 1.4;
                padimage = 5;
            }

            var lsize = PlatformApp.StringSize(caption, style, lLabel.FontSize, wl - wi - padimage);
            var h = lsize.Height + 5;
            // h is used only to center the label vertically against the image; the row's
            // HeightRequest stays at the text height plus 5.
            if (rightimage != null && rightimage != "" && h < wi) h = wi;

            l = padding;
            // Center and End position the caption and image together as one block. Example: w 400,
            // text width 100, image 28 and gap 5 center the block at (400-100-28-5)/2 = 133.5.
            if (align == TextAlignment.Center) l = (w - lsize.Width - wi - padimage) / 2;
            if (align == TextAlignment.End) l = w - lsize.Width - wi - padimage - padding;
            AbsoluteLayout.SetLayoutBounds(lLabel, new Rectangle(l, (h - lsize.Height) / 2, lsize.Width + 10, lsize.Height));

            lLay.HeightRequest = lsize.Height + 5;

            lLay.Children.Add(lLabel);
            if (rightimage != null && rightimage != "")
            {
                var TapGestureRecognizer = new TapGestureRecognizer();
                TapGestureRecognizer.Tapped += (o, e) =>
                {
                    if (imageclick != null) imageclick();
                };
                var lImage = new Image
                {
                    Source = rightimage
                };
                lImage.GestureRecognizers.Add(TapGestureRecognizer);
                // The image sits right after the measured text, at the top of the row.
                AbsoluteLayout.SetLayoutBounds(lImage, new Rectangle(l + lsize.Width + padimage, 0, wi, wi));
                lLay.Children.Add(lImage);
            }

            lLay.WidthRequest = w;
            ChildAdd(lLay);

            return lLabel;
        }

        /// <summary>
        /// ChildAddImage
        /// </summary>
        /// <param name="source"></param>
        /// <param name="size"></param>
        /// <param name="align"></param>
        public Image ChildAddImage(string source, string size, TextAlignment align)
        {
            // size may be "1/2", "1/3", "1/4" or "1/6" of the screen width less 10, a percentage
            // of the screen width, or a plain number read by Tools.ToInt. An empty string keeps
            // the default of 35, and the image is always a square of that size.
            var lLay = new AbsoluteLayout();
            var lImage = new Image
            {
                Source = source
            };

            float s = 35;
            // Tools.Width is an int, so the fractions use integer division. Example: a width of
            // 400 gives 190 for "1/2" and 100 for "25%".
            if (size == "1/2") s = (Tools.Width / 2) - 10;
            else if (size == "1/3") s = (Tools.Width / 3) - 10;
            else if (size == "1/4") s = (Tools.Width / 4) - 10;
            else if (size == "1/6") s = (Tools.Width / 6) - 10;
            else if (size != "")
            {
                if (size.Contains("%"))
                    s = Tools.Width * Tools.ToInt(size.Replace("%", "")) / 100;
                else
                    s = Tools.ToInt(size);
            }

            lLay.WidthRequest = Tools.Width;
            lLay.HeightRequest = s;

            var w = Tools.Width - 20;
            if (gFrame != null || gFrameS != null) w = w - 20;

            // Start indents 10, Center centers within the width less 20 (less 40 in a frame), and
            // End leaves 10 at the right.
            double l = 10;
            if (align == TextAlignment.Center) l = (w - s) / 2;
            if (align == TextAlignment.End) l = w - s - 10;
            AbsoluteLayout.SetLayoutBounds(lImage, new Rectangle(l, 0, s, s));

            lLay.Children.Add(lImage);
            ChildAdd(lLay);

            return lImage;
        }

        /// <summary>
        /// ChildClear
        /// </summary>
        public void ChildClear(bool topmenu = true)
        {
            // With topmenu true, both layers and the record list are emptied. With false, views
            // whose ClassId is "ExMenu" are kept in gMainLayer and gList and everything else is
            // removed; the loops run backward so RemoveAt does not shift entries not yet visited.
            ChildInit();
            gFrameLayer.Children.Clear();
            if (topmenu)
                gMainLayer.Children.Clear();
            else
            {
                for (int i = gMainLayer.Children.Count; i >= 1; i--)
                {
                    View v = gMainLayer.Children[i - 1];
                    if (!topmenu && v.ClassId == "ExMenu") continue;
                    gMainLayer.Children.RemoveAt(i - 1);
                }
            }

            ((AbsoluteLayout)Content).BackgroundColor = BackgroundColor;

            if (gList == null) gList = new System.Collections.Generic.List<listitem>();
            if (topmenu)
                gList.Clear();
            else
            {
                for (int i = gList.Count; i >= 1; i--)
                {
                    View v = gList[i - 1].view;
                    if (!topmenu && v.ClassId == "ExMenu") continue;
                    gList.RemoveAt(i - 1);
                }
            }
            // The cursor restarts at the left, and ChildY becomes the sum of the kept views'
            // heights so new rows stack below any kept ones.
            ChildX = 0;
            ChildY = 0;
            if (gList.Count > 0)
            {
                for (int i = 1; i <= gList.Count; i++)
                {
                    ChildY += (int)gList[i - 1].view.HeightRequest;
                }
            }
        }

        /// <summary>
        /// Remove child
        /// </summary>
        /// <param name="view"></param>
        public void ChildRemove(View view)
        {
            // Returns right after removing from gList, so the foreach never continues over a
            // changed list. An attached view's height, or width when horizontal, is taken off the
            // extent through ChildAddSpace, while the other rows keep their positions.
            foreach (var lItem in gList)
            {
                if (lItem.view == view)
                {
                    if (lItem.isAdded)
                    {
                        if (view is Frame)
                            gFrameLayer.Children.Remove(view);
                        else
                            gMainLayer.Children.Remove(view);
                        if (Orientation == ScrollOrientation.Horizontal)
                            ChildAddSpace(-lItem.rect.Width);
                        else
                            ChildAddSpace(-lItem.rect.Height);
                    }
                    gList.Remove(lItem);
                    return;
                }
            }
        }

        /// <summary>
        /// ChildReplace
        /// </summary>
        /// <param name="oldview"></param>
        /// <param name="newview"></param>
        public void ChildReplace(View oldview, View newview)
        {
            // The new view takes the old one's recorded rectangle and list slot. The swap happens
            // in gMainLayer only; if the old view is detached, only the record changes, and
            // ChildScrollProcess attaches the new view once it comes into range.
            foreach (var lItem in gList)
            {
                if (lItem.view == oldview)
                {
                    if (lItem.isAdded)
                    {
                        AbsoluteLayout.SetLayoutBounds(newview, lItem.rect);
                        gMainLayer.Children.Remove(oldview);
                        gMainLayer.Children.Add(newview);
                    }
                    lItem.view = newview;
                    return;
                }
            }
        }

        /// <summary>
        /// Counts and indexes follow the order of addition and include detached views.
        /// </summary>
        public int ChildCount()
        {
            return gList.Count;
        }
        public View ChildAt(int pos)
        {
            return gList[pos].view;
        }

        /// <summary>
        /// ChildSelectRadio
        /// </summary>
        /// <param name="ce"></param>
        /// <param name="onchange"></param>
        public void ChildSelectRadio(object ce, Action<TornevioCell, bool> onchange = null)
        {
            // Radio groups come from the "radiogroup" entry of each cell's ClassId string. Every
            // TornevioCell in gMainLayer in the same positive group is told whether it is ce,
            // first through onchange and then through its "radio" content flag. Only cells
            // currently attached to the main layer are visited.
            int iradiogroup = Tools.DicValueInt(Utils.DictFromString(((TornevioCell)ce).ClassId), "radiogroup");
            foreach (View lItem in gMainLayer.Children)
            {
                if (lItem is TornevioCell)
                {
                    int ig = Tools.DicValueInt(Utils.DictFromString(((TornevioCell)lItem).ClassId), "radiogroup");
                    if (ig > 0 && ig == iradiogroup)
                    {
                        if (onchange != null) onchange((TornevioCell)lItem, lItem == ce);
                        ((TornevioCell)lItem).Content["radio"] = lItem == ce;
                        ((TornevioCell)lItem).UpdateContent(((TornevioCell)lItem).Content);
                    }
                }
            }
        }
    }
}
