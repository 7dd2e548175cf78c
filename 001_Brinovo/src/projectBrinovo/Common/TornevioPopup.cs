/*
 * Builds a bottom sheet over a parent AbsoluteLayout: a dimmed full-screen backdrop, a popup layer
 * holding a rounded Frame and a Body, an optional caption, close button and swipe handle, and a
 * MainScroll for content. The caller fills MainScroll and may add a top menu or edit, then calls
 * Show. Show uses Realigh to size Body to the content height and slides it up from the bottom.
 * Close or a downward swipe slides it out and removes both layers after 300 ms, then raises
 * OnClose. gtop is the shared top offset below which menu, edit and scroll are stacked.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Xamarin.Forms;

namespace Common
{
    public class TornevioPopup
    {
        private AbsoluteLayout gback;
        public RScrollView MainScroll;
        private Frame gfrm;
        private AbsoluteLayout gpopup;
        public AbsoluteLayout Body;
        private AbsoluteLayout gParent;
        public AbsoluteLayout Parent { get { return gParent; } }
        public double Width { get { return Tools.Width; } }  // popup во всю ширину экрана
        private RScrollView gDropList;
        private TornevioMenu gTopMenu;
        private TornevioEdit gTopEdit;
        /// <summary>
        /// Height reserved at the top of Body: at least 70 when a close button exists, and at least
        /// the caption height.
        /// </summary>
        private int gtop;
        private int capheight;
        public Action OnClose;
        public Action OnCancel;

        public TornevioPopup(string classid, AbsoluteLayout parent, string caption, string background = null, bool closebtn = true, bool swipe = true, bool jumpifkeyboard = false)
        {
            // проверка popup уже есть
            View gpar = Utils.FindByClassName(parent, "ExPopup_back_" + classid);
            // With a duplicate classid every field stays null, so Show and Close return at once
            // for this instance.
            if (gpar != null) return;

            gParent =  parent;
            TapGestureRecognizer tgr = new TapGestureRecognizer();

            // back
            gback = new AbsoluteLayout
            {
                Opacity = 0,
                BackgroundColor = Color.FromRgba(0, 0, 0, 60),
                ClassId = "ExPopup_back_" + classid
            };
            // The backdrop starts at opacity 0, and Show fades it in.
            AbsoluteLayout.SetLayoutBounds(gback, new Rectangle(0, 0, Tools.Width, Tools.Height));
            parent.Children.Add(gback);

            // popup
            gpopup = new AbsoluteLayout { ClassId = "ExPopup_main_nojump" };
            // The jumpifkeyboard choice is carried only in gpopup's ClassId.
            if (jumpifkeyboard)
            {
                gpopup.ClassId = "ExPopup_main";
            }
            AbsoluteLayout.SetLayoutBounds(gpopup, new Rectangle(0, 0, Tools.Width, Tools.Height));
            parent.Children.Add(gpopup);
            
            gfrm = new Frame
            {
                BackgroundColor = Color.FromHex(Tools.ColorRenlevexFrame),
                ClassId = "ExPopup_frame",
                CornerRadius = 30
            };
            // An empty string is treated like null here, and the default frame colour is kept.
            if (background != null && background != "")
            {
                gfrm.BackgroundColor = Color.FromHex(background);
            }
            gpopup.Children.Add(gfrm);

            // body
            Body = new AbsoluteLayout { ClassId = "ExPopup_body" };
            gpopup.Children.Add(Body);
            gtop = 0;
            capheight = 0;

            // caption
            if (caption != "" && caption != null)
            {
                SetCaption(caption);
            }

            // close
            tgr.Tapped += (o, e) =>
            {
                if (closebtn)
                {
                    if (OnCancel != null)
                    {
                        OnCancel();
                    }
                    Close();
                }
            };
            if (closebtn)
            {
                Image close = new Image
                {
                    Source = Tools.ColorRenlevexScheme + "renlevex_popup_close.png",
                };
                close.GestureRecognizers.Add(tgr);
                AbsoluteLayout.SetLayoutBounds(close, new Rectangle(Tools.Width - 50, 15, 40, 40));
                Body.Children.Add(close);
                // The close button spans y 15 to 55, so content starts no higher than 70.
                if (gtop < 70) gtop = 70;
            }

            // swipe
            if (swipe & closebtn)
            {
                // Shared by the three touch handlers as the point where the drag began.
                Point gPoint = new Point(0,0);
                Frame sw = new Frame
                {
                    BackgroundColor = Color.FromHex(Utils.ColorDarker(Tools.ColorRenlevexFrame, 10)),
                    HasShadow = false
                };
                if (background!=null)
                {
                    sw.BackgroundColor = Color.FromHex(Utils.ColorDarker(background, 10));
                }
                AbsoluteLayout.SetLayoutBounds(sw, new Rectangle((Tools.Width-(Tools.Width*0.14)) / 2, 10, Tools.Width * 0.14, 7));
                Body.Children.Add(sw);
                LPLabel gswipe = new LPLabel
                {
                    Touch = true
                };
                // The touch strip ends at Width - 60, left of the close button at Width - 50, so
                // taps there still reach the button.
                AbsoluteLayout.SetLayoutBounds(gswipe, new Rectangle(10, 0, Tools.Width -70, 60));
                Body.Children.Add(gswipe);
                gswipe.OnTouchBegin += (l,p) =>
                {
                    gPoint = p;
                };
                gswipe.OnTouchMove += (l,p1,p2) =>
                {
                    // Only downward drags move the popup. Upward movement is ignored.
                    if (p2.Y - gPoint.Y > 0)
                    {
                        gpopup.TranslateTo(0, p2.Y - gPoint.Y, 100);
                    }
                };
                gswipe.OnTouchEnd += (l,p) =>
                {
                    // Any net downward movement at release closes the popup. For example, a drag
                    // from Y 20 to Y 21 closes it.
                    if (p.Y - gPoint.Y > 0)
                    {
                        if (OnCancel != null)
                        {
                            OnCancel();
                        }
                        Close();
                    }
                };
            }

            // The height uses the gtop reached so far (0, 70 or the caption height). Realigh later
            // sets the real bounds.
            MainScroll = new RScrollView { ClassId = "ExPopup_scrl", HeightRequest = Tools.Height - 50 - gtop };
            Body.Children.Add(MainScroll);
        }

        public void SetTopMenu(TornevioMenu lm)
        {
            gTopMenu = lm;
            Body.Children.Add(gTopMenu);
        }
        public void SetTopEdit(TornevioEdit ed)
        {
            gTopEdit = ed;
            Body.Children.Add(gTopEdit);
        }

        public void SetCaption(string caption)
        {
            View gs = Utils.FindByClassName(Body, "CAPTION");
            // Removing the old label lets SetCaption replace the text on a later call. gtop is
            // never lowered, though.
            if (gs != null) Body.Children.Remove(gs);
            RLabel glab = new RLabel
            {
                ClassId = "CAPTION",
                Text = caption,
                TextColor = Color.FromHex(Tools.ColorRenlevexText),
                FontSize = Tools.FontMedium,
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center
            };
            // Measured text height plus 15, with a floor of 50. For example, a 20-high text gives
            // 35, which is raised to 50.
            double height = PlatformApp.StringSize(caption, "BigBold", glab.FontSize, Tools.Width - 80).Height + 15;
            if (height < 50) height = 50;
            AbsoluteLayout.SetLayoutBounds(glab, new Rectangle(30, 5, Tools.Width - 80, height));
            glab.HeightRequest = height;
            if (gtop < height) gtop = (int)height;
            capheight = (int)height;
            Body.Children.Add(glab);
        }

        public void Show()
        {
            if (gback == null) return;
            Realigh();
            // Body and frame start shifted down by their own height and slide to 0 over 200 ms
            // while the backdrop fades in over 250 ms.
            double yy = Body.HeightRequest;
            gback.FadeTo(1, 250);
            Body.TranslationY = yy;
            gfrm.TranslationY = yy;
            Body.TranslateTo(0, 0, 200, Easing.CubicInOut);
            gfrm.TranslateTo(0, 0, 200, Easing.CubicInOut);
            gfrm.WidthRequest = Tools.Width;
            Body.WidthRequest = Tools.Width;
        }

        public void Realigh()
        {
            // Adds 10 of padding to the content height. Each call adds it again.
            MainScroll.ChildY = MainScroll.ChildY + 10;
            // For example, ChildY 410 and gtop 70 give 480. On a 500-high screen, 530 exceeds 500,
            // so the height is clamped to 450.
            double height = MainScroll.ChildY + gtop;
            if (height + 50 > Tools.Height)
            {
                height = Tools.Height - 50;
            }
            Body.HeightRequest = height;
            AbsoluteLayout.SetLayoutBounds(Body, new Rectangle(0, Tools.Height - height, Tools.Width, height));
            // The frame is 100 taller than Body, so its bottom edge and rounded bottom corners lie
            // below the screen.
            AbsoluteLayout.SetLayoutBounds(gfrm, new Rectangle(0, Tools.Height - height, Tools.Width, height + 100));
            // The top menu and edit each take 50 plus a 10 gap, and the scroll starts below them.
            // With gtop 70 and both present, the scroll starts at y 190.
            int gl = 0;
            if (gTopMenu != null)
            {
                AbsoluteLayout.SetLayoutBounds(gTopMenu, new Rectangle(0, gtop, Tools.Width, 50));
                gl = 60;
            }
            if (gTopEdit != null)
            {
                AbsoluteLayout.SetLayoutBounds(gTopEdit, new Rectangle(10, gtop + gl, Tools.Width-10, 50));
                gl = gl + 60;
            }
            AbsoluteLayout.SetLayoutBounds(MainScroll, new Rectangle(0, gtop + gl, Tools.Width, height - gtop - gl));
        }

        public void DropListHide()
        {
            // скрывает выпадающий элемент 
            if (gDropList != null)
            {
                // The reference is kept, so a later DropListShow replaces it.
                Body.Children.Remove(gDropList);
            }
        }

        public void DropListShow(TornevioEdit e, List<Dictionary<string, object>> list, string key, string name, string value, Action<Dictionary<string, object>> act)
        {
            // показывает выпадающий список по нажатию на TornevioEdit e
            if (list == null || list.Count == 0) return;

            gDropList = new RScrollView();
            // The list starts just under the edit, offset by MainScroll.Y into Body coordinates.
            // Its height uses Body.Height, so it depends on Body having been laid out.
            AbsoluteLayout.SetLayoutBounds(gDropList,
                new Rectangle(0, e.Y + e.HeightRequest + MainScroll.Y, Tools.Width, Body.Height - (e.Y + e.HeightRequest + 10)));
            Body.Children.Add(gDropList);

            // готовим лист исходный
            string prevlet = "";
            foreach (Dictionary<string, object> d in list)
            {
                string col = Tools.ColorRenlevexText;
                // The row whose key field equals value is drawn in blue as the current choice.
                if (Tools.DicValueString(d, key) == value)
                {
                    col = Tools.ColorRenlevexBlue;
                }

                string letter = Tools.DicValueString(d, name);
                if (letter!="")
                {
                    letter = letter.Substring(0, 1).ToUpper();
                }
                if (prevlet!=letter)
                {
                    prevlet = letter;
                }
                else
                {
                    letter = "";
                }

                // Each cell's key is the row serialised to JSON. On tap, the cell turns blue, then
                // the row is parsed back from that key and passed to act.
                gDropList.ChildAdd(new TornevioCell(Utils.JsonFromObject(d, false), new Dictionary<string, object>
                {
                    {"caption", Tools.DicValueString(d, name)},
                    {"captioncolor", col},
                    {"leftmargin", 20},
                    {"rightmargin", 20},
                    {"firstletter", letter},
                    {"firstlettercolor", "cd362d"}
                }, false, (string s1, object o, string s2) =>
                    {
                        ((TornevioCell)o).UpdateContent(new Dictionary<string, object>
                        {
                            {"caption", Tools.DicValueString(d, name)},
                            {"captioncolor", Tools.ColorRenlevexBlue},
                            {"leftmargin", 20},
                            {"rightmargin", 20},
                            {"firstletter", letter},
                            {"firstlettercolor", "cd362d"}
                        });
                        // The 200 ms delay lets the blue highlight show before the list
                        // disappears.
                        Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
                        {
                            Body.Children.Remove(gDropList);
                            string gstr = Tools.CellKey(o);
                            act(Utils.DictFromString(gstr, "", ""));
                            return false;
                        });
                    }), 0);
            }

            gDropList.Content.BackgroundColor= Color.FromHex(Tools.ColorRenlevexFrame);
        }

        public void Close()
        {
            // A popup whose constructor returned early has nothing to remove.
            if (gback == null) return;
            PlatformApp.HideKeyboard();
            gback.FadeTo(0, 250);

            // Both parts slide down by Body's height. The 300 ms timer outlasts the 200 ms and 250
            // ms animations before the layers are removed.
            Body.TranslateTo(0, Body.Height, 200, Easing.CubicInOut);
            gfrm.TranslateTo(0, Body.Height, 200, Easing.CubicInOut);
            Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
            {
                gParent.Children.Remove(gpopup);
                gParent.Children.Remove(gback);
                // The close button and swipe raise OnCancel before calling Close, so on those
                // paths OnCancel always comes before OnClose.
                if (OnClose != null)
                {
                    OnClose();
                }
                return false;
            });
        }

    }
}
