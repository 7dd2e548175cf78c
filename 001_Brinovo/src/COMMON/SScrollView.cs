/*
 * Stacks child views one after another inside the scroll view, using a cursor (ChildX, ChildY)
 * that each add moves forward along the scroll orientation. Every row, framed-group background and
 * status badge is stored with its rectangle in one of three lists. The content is an
 * AbsoluteLayout with a frame layer underneath a main layer. After InitChildScroll, views outside
 * the visible area, widened by PreloadSpace, stay in the lists but are detached, and each Scrolled
 * event attaches or detaches them and moves the first/last shown indices. FrameStart, ChildAdd,
 * ChildAddSpace and ChildClear call ChildInit, which creates the lists and layers on first use.
 * Selection, radio groups and Android page snapping work on the same rows and scroll position.
 */
using System;
using System.Collections.Generic;
using Size = System.Drawing.Size;

namespace Common;

public class SScrollView : ScrollView
{
    /// <summary>
    /// The last two sampled ScrollX values for the paging timer. -100 means no sample yet, and a
    /// snap animation also resets them to -100 so it cannot be triggered again straight away.
    /// </summary>
    private int lpos1 = -100;
    private int lpos2 = -100;

    //Страницы
    public bool Paging { get; set; }

    //Cтрока
    public int LastVisibleRow = 1;

    //Скролл
    public bool HideScrollBar { get; set; }

    /// <summary>
    /// Tick counter for the snap animation started in InitPaging. The animation runs until this
    /// reaches 10.
    /// </summary>
    private int spos = 0;

    /// <summary>
    /// Layout cursor: the position where the next ChildAdd places its view. In vertical mode ChildX
    /// goes back to 0 after every row. ChildY grows by each row's height, or ChildX grows by each
    /// width in horizontal mode.
    /// </summary>
    public double ChildX;
    public double ChildY;

    /// <summary>
    /// Added before gMainLayer in ChildInit, so frame backgrounds sit behind rows and badges. Views
    /// that are Xamarin.Forms.Frame also go into this layer.
    /// </summary>
    private AbsoluteLayout gFrameLayer;
    public AbsoluteLayout gMainLayer;

    public bool StopScroll;

    /// <summary>
    /// Time OnScrollEnd last fired. It starts at DateTime.MinValue, so the first time the bottom is
    /// reached the event fires at once.
    /// </summary>
    private DateTime gLastSend;

    /// <summary>
    /// Rows added through ChildAdd, in insertion order. Each item keeps the rectangle it was laid
    /// out at and whether its view is attached right now.
    /// </summary>
    private List<listItem> gList;
    /// <summary>
    /// Frame backgrounds registered by FrameEnd, attached to gFrameLayer.
    /// </summary>
    private List<listItem> gListFrame;
    /// <summary>
    /// Status badges registered by FrameStatus, attached to gMainLayer.
    /// </summary>
    private List<listItem> gListStatus;

    private double lscrl;
    /// <summary>
    /// Set by InitChildScroll. While false, TestAdd treats every rectangle as in range and the
    /// scroll processing does nothing.
    /// </summary>
    private bool gChildScroll;

    public EventHandler OnScrollEnd;

    /// <summary>
    /// The row SelectRow last highlighted, so the next selection or UnselectRow can restore its
    /// background colour.
    /// </summary>
    private object gLastSelView;

    public View ItemAt(int index)
    {
        // Returns null when no rows have been added yet or when index is past the end. A negative
        // index still goes to the list indexer.
        if (gList == null) return null;
        if (index >= gList.Count) return null;

        return gList[index].view;
    }

    public void ChildFinish()
    {
    }

    public int RowCount()
    {
        if (gList != null)
        {
            return gList.Count;
        }

        return 0;
    }

    /// <summary>
    /// Wraps the EventHandler in the three-argument action that TornevioCellQuick expects. The
    /// callback gets the action's object argument as sender and null event args; the command and
    /// parameter strings are dropped.
    /// </summary>
    public void ChildAddQuickCell(string key, Dictionary<string, object> field, bool next, EventHandler clc)
    {
        Action<string, object, string> Ar = (cmd, obj, param) => {
            if (clc != null) { clc(obj, null); }
        };

        TornevioCellQuick cel = new TornevioCellQuick(key, field, next, Ar);

        ChildAdd(cel);
    }

    /// <summary>
    /// Writes the given colour into the backgroundcolor entry of the last selected cell's Content
    /// and calls UpdateContent so the cell redraws. Only the two cell types are recoloured, but the
    /// stored selection is always cleared.
    /// </summary>
    public void UnselectRow(string unselcolor)
    {
        if (gLastSelView != null)
        {
            if (gLastSelView is TornevioCell)
            {
                Dictionary<string, object> field = ((TornevioCell)gLastSelView).Content;
                field["backgroundcolor"] = unselcolor;
                ((TornevioCell)gLastSelView).UpdateContent(field);
            }

            if (gLastSelView is TornevioCellQuick)
            {
                Dictionary<string, object> field = ((TornevioCellQuick)gLastSelView).Content;
                field["backgroundcolor"] = unselcolor;
                ((TornevioCellQuick)gLastSelView).UpdateContent(field);
            }
        }

        gLastSelView = null;
    }

    /// <summary>
    /// Recolours the previous selection back first, then colours the sender and remembers it. After
    /// that it scrolls the least distance needed to bring the sender's recorded rectangle fully
    /// into view. Example: Height 600, ScrollY 1000, row Top 1550 and Height 100. The bottom at
    /// 1650 is past 1600, so the view scrolls to 1650 - 600 = 1050. A row whose top is above
    /// ScrollY is scrolled to its top instead.
    /// </summary>
    public void SelectRow(object sender, string selcolor, string unselcolor)
    {
        //Снимаем выделение
        UnselectRow(unselcolor);

        //Новое выделение
        if (sender is TornevioCell)
        {
            Dictionary<string, object> field = ((TornevioCell)sender).Content;
            field["backgroundcolor"] = selcolor;
            ((TornevioCell)sender).UpdateContent(field);
        }

        if (sender is TornevioCellQuick)
        {
            Dictionary<string, object> field = ((TornevioCellQuick)sender).Content;
            field["backgroundcolor"] = selcolor;
            ((TornevioCellQuick)sender).UpdateContent(field);
        }

        gLastSelView = sender;

        // Rows are matched by reference against the recorded views. The positions come from layout
        // time, not from the live view.
        foreach (listItem item in gList)
        {
            if (item.view == sender)
            {
                if (item.rect.Top < ScrollY) ScrollToAsync(0, item.rect.Top, false);

                if (item.rect.Top + item.rect.Height > (Height + ScrollY))
                {
                    ScrollToAsync(0, (item.rect.Top + item.rect.Height) - Height, false);
                }

                return;
            }
        }
    }

    /// <summary>
    /// Returns the rectangle recorded when the view was added, or an empty rectangle at the origin
    /// if the view is not a recorded row.
    /// </summary>
    public Microsoft.Maui.Graphics.Rect ChildRect(View itm)
    {
        foreach (listItem item in gList)
        {
            if (item.view == itm)
            {
                return item.rect;
            }
        }

        return new Microsoft.Maui.Graphics.Rect(0, 0, 0, 0);
    }

    /// <summary>
    /// On Android only, a 50 ms timer watches ScrollX. When it moved between the two earlier
    /// samples but not since the last one, the user has stopped. If that position is not a multiple
    /// of Width, a second 35 ms timer moves it toward the nearest page edge. Calling this more than
    /// once starts more timers.
    /// </summary>
    public void InitPaging()
    {
        if (Tools.isAndroid)
        {
            IDispatcherTimer paintTimer = Application.Current.Dispatcher.CreateTimer();

            paintTimer.Interval = TimeSpan.FromMilliseconds(50);
            paintTimer.Tick += (s, e) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (lpos2 != -100 && lpos1 != -100)
                    {
                        // lpos2 != lpos1 means the view moved between the two earlier ticks. lpos1
                        // == ScrollX means it has not moved since. Both together mark the moment
                        // scrolling comes to rest.
                        if ((lpos2 != lpos1) && (lpos1 == (int)ScrollX))
                        {
                            // Math.Round uses banker's rounding, so a position exactly halfway
                            // between pages goes to the even page index. Example: Width 400,
                            // ScrollX 600 gives 1.5, which rounds to 2, so the target is 800.
                            if ((Math.Round(ScrollX / Width) * Width) != ScrollX)
                            {
                                spos = 0;

                                IDispatcherTimer paintTimer2 = Application.Current.Dispatcher.CreateTimer();

                                paintTimer2.Interval = TimeSpan.FromMilliseconds(35);
                                paintTimer2.Tick += (a, b) =>
                                {
                                    MainThread.BeginInvokeOnMainThread(() =>
                                    {
                                        // Resetting the samples stops the outer timer from seeing
                                        // a "stopped" state again while the animation is moving
                                        // the view.
                                        lpos2 = -100;
                                        lpos1 = -100;

                                        spos++;

                                        if (spos == 10)
                                        {
                                            ScrollToAsync((Math.Round(ScrollX / this.Width) * this.Width), 0, false);
                                        }
                                        else
                                        {
                                            // Each tick covers half the remaining distance to the
                                            // nearest page edge. Example: Width 400, ScrollX 530
                                            // targets 400 and moves to 465; if that scroll has
                                            // applied, the next tick moves to 432.5. The tenth
                                            // tick jumps exactly to the edge and stops the timer.
                                            double downx = (Math.Round(ScrollX / this.Width) * this.Width);

                                            downx = ((downx - ScrollX) / 2) + ScrollX;

                                            ScrollToAsync(downx, 0, false);
                                        }

                                        if (spos == 10)
                                        {
                                            paintTimer2.Stop();
                                        }
                                    });
                                };

                                paintTimer2.Start();
                            }
                        }
                    }

                    // Moves the sample window along by one tick. This runs on every tick,
                    // including the tick that starts an animation.
                    lpos2 = lpos1;
                    lpos1 = (int)ScrollX;
                });
            };

            paintTimer.Start();
        }
    }
    
    //<scroll
    private int firstShown = -1;
    /// <summary>
    /// Inclusive index ranges of currently attached items in gList, gListFrame and gListStatus. -1
    /// means nothing has been shown yet. ChildScrollProcess reads these ranges to know where to
    /// start detaching and where to extend.
    /// </summary>
    private int lastShown = -1;

    private int firstShownFrame = -1;
    private int lastShownFrame = -1;

    private int firstShownStatus = -1;
    private int lastShownStatus = -1;

    /// <summary>
    /// Cheap check run on every scroll event to decide whether the full ChildScrollProcess pass is
    /// needed. It also sets PreloadSpace to the view's height, which widens the window used by
    /// later passes and by TestAdd. It tests against the bare viewport, with no preload margin.
    /// </summary>
    private bool TestScrollProcess()
    {
        PreloadSpace = (int)Height;

        if (gList == null) return false;
        if (!gChildScroll) return false;

        lscrl = ScrollY;
        double downs = ScrollY;
        double downe = ScrollY + Height;

        // Stale indices, left after rows were removed, make it skip processing instead of indexing
        // out of range.
        if (gList.Count <= firstShown) return false;
        if (gList.Count <= lastShown) return false;

        // True when, in any of the three lists, the first attached item (other than index 0)
        // starts below the top of the viewport. That leaves a gap above it that earlier items must
        // fill.
        if (((firstShown >= 0) && (gList[firstShown].rect.Y > downs) && (firstShown > 0)) || ((firstShownFrame >= 0) && (firstShownFrame < gListFrame.Count) && (gListFrame[firstShownFrame].rect.Y > downs) && (firstShownFrame > 0)) || ((firstShownStatus >= 0) && (firstShownStatus < gListStatus.Count) && (gListStatus[firstShownStatus].rect.Y > downs) && (firstShownStatus > 0)))
        {
            return true;
        }

        // True when, in any list, nothing is attached yet or the last attached item ends above the
        // viewport bottom, and more items follow it. && binds tighter than ||, so each list's two
        // conditions pair up before the three lists are OR-ed together.
        if (((lastShown < 0) || (gList[lastShown].rect.Y + gList[lastShown].rect.Height < downe)) && (lastShown < gList.Count - 1) ||
            ((lastShownFrame < 0) || (gListFrame[lastShownFrame].rect.Y + gListFrame[lastShownFrame].rect.Height < downe)) && (lastShownFrame < gListFrame.Count - 1) || 
            ((lastShownStatus < 0) || (gListStatus[lastShownStatus].rect.Y + gListStatus[lastShownStatus].rect.Height < downe)) && (lastShownStatus < gListStatus.Count - 1))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Detaches and reattaches views against a window PreloadSpace wider than the viewport on both
    /// sides. It works in three passes, each over rows, frames and statuses. First it drops
    /// attached items that have left the window. Then it walks upward from the first shown index,
    /// then downward from the last, attaching items that have entered. The upward and downward
    /// walks stop at the first item lying wholly outside the window on their side.
    /// </summary>
    public void ChildScrollProcess()
    {
        if (gList == null) return;
        if (!gChildScroll) return;

        lscrl = ScrollY;
        double downs = ScrollY - PreloadSpace;
        double downe = ScrollY + Height + PreloadSpace;

        //<process
        Action<int, int, bool> prc = (type, pos, add) =>
        {
            if (!add)
            {
                if (type == 1)
                {
                    gMainLayer.Children.Remove(gList[pos].view);
                    gList[pos].isAdded = false;
                }

                if (type == 2)
                {
                    gFrameLayer.Children.Remove(gListFrame[pos].view);
                    gListFrame[pos].isAdded = false;
                }

                if (type == 3)
                {
                    gMainLayer.Children.Remove(gListStatus[pos].view);
                    gListStatus[pos].isAdded = false;
                }
            }
            else
            {
                if (type == 1)
                {
                    if (gMainLayer.Children.IndexOf(gList[pos].view) < 0)
                    {
                        gMainLayer.Children.Add(gList[pos].view);
                    }

                    gList[pos].isAdded = true;
                }

                if (type == 2)
                {
                    if (gFrameLayer.Children.IndexOf(gListFrame[pos].view) < 0)
                    {
                        gFrameLayer.Children.Add(gListFrame[pos].view);
                    }

                    gListFrame[pos].isAdded = true;
                }

                if (type == 3)
                {
                    if (gMainLayer.Children.IndexOf(gListStatus[pos].view) < 0)
                    {
                        gMainLayer.Children.Add(gListStatus[pos].view);
                    }

                    gListStatus[pos].isAdded = true;
                }
            }
        };

        Tools.DebugWriteLine("1: FIRST SHOWN=" + firstShown.ToString() + " LAST SHOW=" + lastShown.ToString());

        //Отпускаем видимые
        for (int i = firstShown; i <= lastShown; i++)
        {
            // Overlap test: an item counts as in view unless it starts below the window bottom or
            // ends above the window top. Example: window -800..1400, item Y 1390, height 50: it
            // starts above 1400, so it stays.
            bool show = (!((gList[i].rect.Y > downe) || (gList[i].rect.Y + gList[i].rect.Height < downs)));

            // Nested SScrollView rows are never detached by scrolling. ChildAdd attaches them
            // whatever their position.
            if ((gList[i].isAdded) && (!(gList[i].view is SScrollView)) && (!show))
            {
                prc(1, i, false);

                // Trims the shown range from the side the item left by. An item that fell off the
                // bottom pulls lastShown up, one that left at the top pushes firstShown down.
                if (gList[i].rect.Y > downe)
                {
                    lastShown = i - 1;
                }

                if (gList[i].rect.Y + gList[i].rect.Height < downs)
                {
                    firstShown = i + 1;
                }
            }
        }

        // The frame and status lists are only processed after at least one of their items has been
        // shown, because the passes start from the stored first index.
        if (firstShownFrame >= 0)
        {
            for (int i = firstShownFrame; i <= lastShownFrame; i++)
            {
                bool show = (!((gListFrame[i].rect.Y > downe) || (gListFrame[i].rect.Y + gListFrame[i].rect.Height < downs)));

                if ((gListFrame[i].isAdded) && (!show))
                {
                    prc(2, i, false);

                    if (gListFrame[i].rect.Y > downe)
                    {
                        lastShownFrame = i - 1;
                    }

                    if (gListFrame[i].rect.Y + gListFrame[i].rect.Height < downs)
                    {
                        firstShownFrame = i + 1;
                    }
                }
            }
        }

        if (firstShownStatus >= 0)
        {
            for (int i = firstShownStatus; i <= lastShownStatus; i++)
            {
                bool show = (!((gListStatus[i].rect.Y > downe) || (gListStatus[i].rect.Y + gListStatus[i].rect.Height < downs)));

                if ((gListStatus[i].isAdded) && (!show))
                {
                    prc(3, i, false);

                    if (gListStatus[i].rect.Y > downe)
                    {
                        lastShownStatus = i - 1;
                    }

                    if (gListStatus[i].rect.Y + gListStatus[i].rect.Height < downs)
                    {
                        firstShownStatus = i + 1;
                    }
                }
            }
        }

        Tools.DebugWriteLine("2: FIRST SHOWN=" + firstShown.ToString() + " LAST SHOW=" + lastShown.ToString());

        //Обрабатываем сверху
        for (int i = firstShown - 1; i >= 0; i--)
        {
            bool show = (!((gList[i].rect.Y > downe) || (gList[i].rect.Y + gList[i].rect.Height < downs)));

            // Items above the shown range are attached as they come into the window. If lastShown
            // points at nothing attached, it is moved here so the range stays valid after a large
            // jump.
            if ((!gList[i].isAdded) && (!(gList[i].view is SScrollView) && (show)))
            {
                if ((lastShown < 0) || (!gList[lastShown].isAdded)) lastShown = i;
                prc(1, i, true);
            }

            // Any attached item found above the current start pulls firstShown up to it.
            if ((gList[i].isAdded) && (firstShown > i))
            {
                firstShown = i;
            }

            // Stops once an item ends above the window top. Rows are laid out top to bottom, so
            // every earlier row is further up.
            if (gList[i].rect.Y + gList[i].rect.Height < downs)
            {
                break;
            }
        }

        if (firstShownFrame >= 0)
        {
            for (int i = firstShownFrame - 1; i >= 0; i--)
            {
                bool show = (!((gListFrame[i].rect.Y > downe) || (gListFrame[i].rect.Y + gListFrame[i].rect.Height < downs)));
                                
                if ((!gListFrame[i].isAdded) && (!(gListFrame[i].view is SScrollView) && (show)))
                {
                    if ((lastShownFrame < 0) || (!gListFrame[lastShownFrame].isAdded)) lastShownFrame = i;
                    prc(2, i, true);
                }

                if ((gListFrame[i].isAdded) && (firstShownFrame > i))
                {
                    firstShownFrame = i;
                }

                if (gListFrame[i].rect.Y + gListFrame[i].rect.Height < downs)
                {
                    break;
                }
            }
        }

        if (firstShownStatus >= 0)
        {
            for (int i = firstShownStatus - 1; i >= 0; i--)
            {
                bool show = (!((gListStatus[i].rect.Y > downe) || (gListStatus[i].rect.Y + gListStatus[i].rect.Height < downs)));

                if ((!gListStatus[i].isAdded) && (!(gListStatus[i].view is SScrollView) && (show)))
                {
                    if ((lastShownStatus < 0) || (!gListStatus[lastShownStatus].isAdded)) lastShownStatus = i;
                    prc(3, i, true);
                }

                if ((gListStatus[i].isAdded) && (firstShownStatus > i))
                {
                    firstShownStatus = i;
                }

                if (gListStatus[i].rect.Y + gListStatus[i].rect.Height < downs)
                {
                    break;
                }
            }
        }

        //Обрабатываем снизу
        for (int i = lastShown + 1; i < gList.Count; i++)
        {
            bool show = (!((gList[i].rect.Y > downe) || (gList[i].rect.Y + gList[i].rect.Height < downs)));

            if ((!gList[i].isAdded) && (!(gList[i].view is SScrollView) && (show)))
            {
                // During the downward pass the range is rebuilt at its start too. firstShown moves
                // to the first newly attached row if the old start is no longer attached.
                if ((firstShown < 0) || (!gList[firstShown].isAdded)) firstShown = i;
                lastShown = i;
                prc(1, i, true);
            }

            if ((gList[i].isAdded) && (lastShown < i))
            {
                lastShown = i;
            }

            // Stops at the first row starting below the window bottom. Later rows lie further
            // down.
            if (gList[i].rect.Y > downe)
            {
                break;
            }
        }

        if (firstShownFrame >= 0)
        {
            for (int i = lastShownFrame + 1; i < gListFrame.Count; i++)
            {
                bool show = (!((gListFrame[i].rect.Y > downe) || (gListFrame[i].rect.Y + gListFrame[i].rect.Height < downs)));

                if ((!gListFrame[i].isAdded) && (show))
                {
                    // Unlike the row pass, these reads go straight to gListFrame[firstShownFrame].
                    // They rely on the enclosing check that firstShownFrame is not negative.
                    if (!gListFrame[firstShownFrame].isAdded) firstShownFrame = i;
                    lastShownFrame = i;
                    prc(2, i, true);
                }

                if ((gListFrame[i].isAdded) && (lastShownFrame < i))
                {
                    lastShownFrame = i;
                }

                if (gListFrame[i].rect.Y > downe)
                {
                    break;
                }
            }
        }

        if (firstShownStatus >= 0)
        {
            for (int i = lastShownStatus + 1; i < gListStatus.Count; i++)
            {
                bool show = (!((gListStatus[i].rect.Y > downe) || (gListStatus[i].rect.Y + gListStatus[i].rect.Height < downs)));

                if ((!gListStatus[i].isAdded) && (show))
                {
                    if (!gListStatus[firstShownStatus].isAdded) firstShownStatus = i;
                    lastShownStatus = i;
                    prc(3, i, true);
                }

                if ((gListStatus[i].isAdded) && (lastShownStatus < i))
                {
                    lastShownStatus = i;
                }

                if (gListStatus[i].rect.Y > downe)
                {
                    break;
                }
            }
        }

        Tools.DebugWriteLine("3: FIRST SHOWN=" + firstShown.ToString() + " LAST SHOW=" + lastShown.ToString());
        //scroll>
    }

    //Предварительная загрузка  (половина партии)
    private int PreloadSpace = 100;

    /// <summary>
    /// Turns on scroll virtualisation and subscribes to Scrolled, where the visible window is
    /// updated and OnScrollEnd is raised. Views added before this call were all treated as visible
    /// by TestAdd and stay attached until a scroll pass checks them.
    /// </summary>
    public void InitChildScroll()
    {
        gChildScroll = true;

        Scrolled += (sender, e) =>
        {
            if (TestScrollProcess())
            {
                ChildScrollProcess();
            }

            // The bottom is reached when the scroll offset is at least content height minus view
            // height. OnScrollEnd is raised at most once every 3 seconds, however many scroll
            // events arrive near the end.
            if (ContentSize.Height - Height <= e.ScrollY)
            {
                if (((DateTime.Now - gLastSend).TotalSeconds > 3) && (OnScrollEnd != null))
                {
                    gLastSend = DateTime.Now;

                    OnScrollEnd(this, null);
                }
            }
        };
    }
    //scroll>


    //<child
    private void CorrectContentSize()
    {
        // Makes the content and both layers large enough for the rows laid out so far. Each
        // dimension is the larger of the current Frame size and the size request, falls back to
        // Tools.Width or Tools.Height when not positive, and is then stretched along the scroll
        // axis to the cursor. Example: Frame height 0, HeightRequest -1, Tools.Height 800, ChildY
        // 2500: h becomes 800, then 2500 when vertical.
        if ((Content == null) || (gFrameLayer == null) || (gMainLayer == null))
        {
            return;
        }

        double w, h;

        w = Frame.Width;
        h = Frame.Height;

        if (w <= WidthRequest) w = WidthRequest;
        if (h <= HeightRequest) h = HeightRequest;

        if (w <= 0) w = Tools.Width;
        if (h <= 0) h = Tools.Height;

        if (Orientation == ScrollOrientation.Vertical)
        {
            if (h < ChildY) h = ChildY;
        }

        if (Orientation == ScrollOrientation.Horizontal)
        {
            if (w < ChildX) w = ChildX;
        }

        Content.HeightRequest = h;
        gFrameLayer.HeightRequest = h;
        gMainLayer.HeightRequest = h;

        Content.WidthRequest = w;
        gFrameLayer.WidthRequest = w;
        gMainLayer.WidthRequest = w;

        AbsoluteLayout.SetLayoutBounds(Content, new Microsoft.Maui.Graphics.Rect(0, 0, w, h));
        AbsoluteLayout.SetLayoutBounds(gFrameLayer, new Microsoft.Maui.Graphics.Rect(0, 0, w, h));
        AbsoluteLayout.SetLayoutBounds(gMainLayer, new Microsoft.Maui.Graphics.Rect(0, 0, w, h));
    }

    //<frame
    private SFrame gFrame;
    private Xamarin.Forms.Frame gFrameS;
    private double gFrameTop = 0;

    /// <summary>
    /// Opens a framed group. Without a colour it uses an SFrame; with one it uses a rounded Frame
    /// filled and bordered in that colour. The background goes into the frame layer now and is
    /// sized by FrameEnd. The group's top is set 10 below the cursor and content starts 10 below
    /// that. While a group is open, ChildAdd shifts rows right by 20 and the helpers narrow their
    /// widths. Each call adds another SizeChanged handler.
    /// </summary>
    public void FrameStart(string color = null, bool onframe = false)
    {
        ChildInit();
        gFrame = null;

        if (color == null)
        {
            gFrame = new SFrame(0, 10, 20);

            gFrameLayer.Children.Add(gFrame);
        }
        else
        {
            gFrameS = new Xamarin.Forms.Frame();
            gFrameS.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(color);
            gFrameS.BorderColor = Microsoft.Maui.Graphics.Color.FromArgb(color);
            gFrameS.HasShadow = false;

            gFrameS.CornerRadius = 20;
            gFrameLayer.Children.Add(gFrameS);
        }

        ChildY = ChildY + 10;

        gFrameTop = ChildY;

        ChildY = ChildY + 10;

        SizeChanged += (o, e) => {CorrectContentSize();};
    }
    
    /// <summary>
    /// Adds a rounded badge with the status text, 40 high and as wide as the measured text plus 40.
    /// It sits 5 from the right edge of the screen and 5 above the current group's top, so it
    /// overlaps the frame border. ZIndex 1 draws it above the rows in gMainLayer. It uses gFrameTop
    /// and gListStatus, so FrameStart must run first.
    /// </summary>
    public void FrameStatus(string status, string statuscolor)
    {
        int lFontSmall = ((System.Drawing.Size)PlatformApp.StringSize(status, "", Tools.FontSmall, 1000)).Width + 40;

        Microsoft.Maui.Graphics.Rect trz2 = new Microsoft.Maui.Graphics.Rect(Tools.Width - 5 - lFontSmall, gFrameTop - 5, lFontSmall, 40);

        AbsoluteLayout lay = new AbsoluteLayout();
        AbsoluteLayout.SetLayoutBounds(lay, trz2);

        Xamarin.Forms.Frame fr = new Xamarin.Forms.Frame();
        fr.CornerRadius = 20;
        {
            fr.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(statuscolor);
            fr.BorderColor = Microsoft.Maui.Graphics.Color.FromArgb("00000000");
            fr.HasShadow = false;
        }

        lay.Children.Add(fr);
        AbsoluteLayout.SetLayoutBounds(fr, new Microsoft.Maui.Graphics.Rect(0, 0, trz2.Width, trz2.Height));

        Xamarin.Forms.Label label = new Xamarin.Forms.Label();
        label.FontAutoScalingEnabled = false;
        label.TextColor = Microsoft.Maui.Graphics.Color.FromArgb("000000");
        label.Text = status;
        label.FontSize = Tools.FontSmall;
        label.HorizontalTextAlignment = TextAlignment.Center;
        label.VerticalTextAlignment = TextAlignment.Center;
        AbsoluteLayout.SetLayoutBounds(label, new Microsoft.Maui.Graphics.Rect(0, 0, trz2.Width, trz2.Height));

        lay.Children.Add(label);

        lay.ZIndex = 1;

        // Recorded even when outside the window so that later scroll passes can attach it. The
        // shown range only grows when it is attached now.
        bool itemvisible = TestAdd(trz2);

        gListStatus.Add(new listItem { view = lay, rect = trz2, isAdded = itemvisible });

        if (itemvisible)
        {
            if (firstShownStatus < 0) firstShownStatus = gListStatus.Count - 1;
            if (lastShownStatus < gListStatus.Count - 1) lastShownStatus = gListStatus.Count - 1;

            gMainLayer.Children.Add(lay);
        }
    }

    /// <summary>
    /// Closes the open group. The background's rectangle runs from gFrameTop to 10 past the cursor,
    /// inset 10 from both screen edges. The SFrame version is enlarged by its border width on every
    /// side. Example: gFrameTop 110, ChildY 320, plain frame: rect (10, 110, Tools.Width - 20,
    /// 220). The cursor then moves 20 down, leaving space before the next row.
    /// </summary>
    public void FrameEnd()
    {
        if (gFrame != null)
        {
            Microsoft.Maui.Graphics.Rect trz2 = new Microsoft.Maui.Graphics.Rect(10 - gFrame.BorderWidth, gFrameTop - gFrame.BorderWidth, Tools.Width - 20 + gFrame.BorderWidth * 2, (ChildY - gFrameTop) + 10 + gFrame.BorderWidth * 2);

            AbsoluteLayout.SetLayoutBounds(gFrame, trz2);
            bool itemvisible = TestAdd(trz2);

            gListFrame.Add(new listItem { view = gFrame, rect = trz2, isAdded = itemvisible });

            if (itemvisible)
            {
                if (firstShownFrame < 0) firstShownFrame = gListFrame.Count - 1;
                if (lastShownFrame < gListFrame.Count - 1) lastShownFrame = gListFrame.Count - 1;
            }
            else
            {
                // FrameStart added the background unconditionally. It is taken off again when out
                // of the window, matching isAdded false so a scroll pass can attach it later.
                gFrameLayer.Remove(gFrame);
            }
        }

        if (gFrameS != null)
        {
            Microsoft.Maui.Graphics.Rect trz2 = new Microsoft.Maui.Graphics.Rect(10, gFrameTop, Tools.Width - 20, (ChildY - gFrameTop) + 10);

            AbsoluteLayout.SetLayoutBounds(gFrameS, trz2);
            bool itemvisible = TestAdd(trz2);

            gListFrame.Add(new listItem { view = gFrameS, rect = trz2, isAdded = itemvisible });

            if (itemvisible)
            {
                if (firstShownFrame < 0) firstShownFrame = gListFrame.Count - 1;
                if (lastShownFrame < gListFrame.Count - 1) lastShownFrame = gListFrame.Count - 1;
            }
            else
            {
                gFrameLayer.Remove(gFrameS);
            }
        }

        // Clearing both fields ends the "inside a frame" state that ChildAdd and the add helpers
        // check.
        gFrame = null;
        gFrameS = null;

        ChildY = ChildY + 20;

        CorrectContentSize();
    }

    /// <summary>
    /// Creates the three lists and the two layers on first use, so it can be called before every
    /// add. If Content was set elsewhere it must already be an AbsoluteLayout, because the layers
    /// are added to it through a cast. Every call resets PreloadSpace to Tools.Height.
    /// </summary>
    private void ChildInit()
    {
        PreloadSpace = Tools.Height;

        if (gList == null) gList = new List<listItem>();
        if (gListFrame == null) gListFrame = new List<listItem>();
        if (gListStatus == null) gListStatus = new List<listItem>();
    
        if (Content == null)
        {
            AbsoluteLayout lay2 = new AbsoluteLayout();
            Content = lay2;
        }

        if (gFrameLayer == null)
        {
            gFrameLayer = new AbsoluteLayout();
            gMainLayer = new AbsoluteLayout();

            ((AbsoluteLayout)Content).Children.Add(gFrameLayer);
            ((AbsoluteLayout)Content).Children.Add(gMainLayer);

            CorrectContentSize();
        }
    }

    /// <summary>
    /// One laid-out item: its view, the rectangle it was placed at (used for all visibility tests),
    /// and whether the view is attached to a layer right now.
    /// </summary>
    private class listItem
    {
        public View view = null;
        public Microsoft.Maui.Graphics.Rect rect;
        public bool isAdded = false;
        public double scrollX;
        public double scrollY;
    }

    /// <summary>
    /// Decides whether a newly added rectangle should be attached straight away. It is accepted
    /// when its top edge or its bottom edge lies inside the window widened by PreloadSpace. Unlike
    /// the overlap test in ChildScrollProcess, a rectangle with both edges outside the window is
    /// rejected even if it covers the whole window.
    /// </summary>
    private bool TestAdd(Microsoft.Maui.Graphics.Rect rec)
    {
        if (!gChildScroll) return true;

        double downs = ScrollY - PreloadSpace;
        double downe = ScrollY + Height + PreloadSpace;

        if (((rec.Y >= downs) && (rec.Y <= downe)) || ((rec.Y + rec.Height >= downs) && (rec.Y + rec.Height <= downe)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Places a view at the cursor, records it in gList, attaches it if TestAdd accepts it, then
    /// moves the cursor and enlarges the content. left &gt; 0 overrides ChildX, truncated to an
    /// integer. Inside an open frame ChildX gains 20. Example, vertical at ChildY 120 in a frame:
    /// the view goes to x 20, y 120, and ChildY grows by its height.
    /// </summary>
    public void ChildAdd(View vi, double left = 0)
    {
        ChildInit();

        if (left > 0)
        {
            ChildX = (int)left;
        }

        if ((gFrame != null) || (gFrameS != null))
        {
            ChildX += 20;
        }

        double w = vi.WidthRequest;
        double h = vi.HeightRequest;

        // A negative WidthRequest (unset) switches both dimensions to the view's current Frame
        // size. HeightRequest is not checked on its own.
        if (w < 0)
        {
            w = vi.Frame.Width;
            h = vi.Frame.Height;
        }

        AbsoluteLayout.SetLayoutBounds(vi, new Microsoft.Maui.Graphics.Rect(ChildX, ChildY, w, h));

        vi.Frame = new Microsoft.Maui.Graphics.Rect(ChildX, ChildY, w, h);
            
        Microsoft.Maui.Graphics.Rect trz2 = new Microsoft.Maui.Graphics.Rect(ChildX, ChildY, w, h);
        bool itemvisible = TestAdd(trz2);

        gList.Add(new listItem { view = vi, rect = trz2, isAdded = itemvisible});

        // Nested SScrollView rows are attached even outside the window. isAdded still records the
        // TestAdd result.
        if (itemvisible || (vi is SScrollView))
        {
            if (firstShown < 0) firstShown = gList.Count - 1;
            if (lastShown < gList.Count - 1) lastShown = gList.Count - 1;

            // Frame views go into the background layer so they render behind ordinary rows.
            if (vi is Xamarin.Forms.Frame)
            {
                gFrameLayer.Children.Add(vi);
            }
            else
            {
                gMainLayer.Children.Add(vi);
            }
        }

        if (Orientation == ScrollOrientation.Vertical)
        {
            ChildX = 0;
            ChildY += (int)h;

            CorrectContentSize();
        }
        else
        {
            ChildX += (int)w;

            CorrectContentSize();
        }
    }

    /// <summary>
    /// Adds a 5-high row holding a 1-pixel line at y 2, using the Tools separator colour. The line
    /// is inset 10 + margin from the left. It is narrower by margin on each side and, inside a
    /// frame, by 40 more. Example: Tools.Width 400, margin 5, no frame: x 15, width 370.
    /// </summary>
    public void ChildAddSeparator(double margin)
    {
        AbsoluteLayout lay4 = new AbsoluteLayout();
        lay4.HeightRequest = 5;
        lay4.WidthRequest = Tools.Width;

        AbsoluteLayout lay0222 = new AbsoluteLayout();

        if ((gFrame != null) || (gFrameS != null))
        {
            AbsoluteLayout.SetLayoutBounds(lay0222, new Microsoft.Maui.Graphics.Rect(10 + margin, 2, Tools.Width - 60 - margin * 2, 1));
        }
        else
        {
            AbsoluteLayout.SetLayoutBounds(lay0222, new Microsoft.Maui.Graphics.Rect(10 + margin, 2, Tools.Width - 20 - margin * 2, 1));
        }

        {
            lay0222.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(Tools.ColorRenlevexSeparator);
        }

        lay4.Children.Add(lay0222);

        ChildAdd(lay4);    
    }

    /// <summary>
    /// Moves the cursor along the scroll axis without adding a view, truncated to an integer.
    /// ChildRemove passes negative values here to pull the cursor back.
    /// </summary>
    public void ChildAddSpace(double space)
    {
        ChildInit();

        if (Orientation == ScrollOrientation.Horizontal)
        {
            ChildX += (int)space;

            CorrectContentSize();
        }
        else
        {
            ChildY += (int)space;

            CorrectContentSize();
        }
    }

    /// <summary>
    /// Builds a two-column row. The key sits in a column ots wide starting at x 10, or 20 inside a
    /// frame. The value starts 5 past that column and fills the rest of the width. The row takes
    /// the taller of the two measured text heights, but is never under 30. Example: Tools.Width
    /// 400, ots 120, no frame: the value starts at 135 and is 255 wide.
    /// </summary>
    public void ChildAddKeyValue(string key, string value, double ots, TextAlignment valuealign = TextAlignment.Start, string keycolor = "", string valuecolor = "")
    {
        AbsoluteLayout lay4 = new AbsoluteLayout();

        string style = "";

        if (keycolor == "") keycolor = Tools.ColorRenlevexText;
        if (valuecolor == "") valuecolor = Tools.ColorRenlevexText;

        Xamarin.Forms.Label lb1 = new Xamarin.Forms.Label();
        lb1.FontAutoScalingEnabled = false;
        lb1.Text = key;
        lb1.FontSize = Tools.FontSizeFromStyle(style);
        lb1.FontAttributes = Tools.FontAttributesFromStyle(style);
        lb1.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(keycolor);
        lb1.HorizontalTextAlignment = TextAlignment.Start;
        lb1.VerticalTextAlignment = TextAlignment.Center;

        if ((gFrame != null) || (gFrameS != null))
        {
            Size ps = PlatformApp.StringSize(key, style, lb1.FontSize, ots);
            AbsoluteLayout.SetLayoutBounds(lb1, new Microsoft.Maui.Graphics.Rect(20, 0, ots, ps.Height));
            lay4.HeightRequest = ps.Height;
        }
        else
        {
            Size ps = PlatformApp.StringSize(key, style, lb1.FontSize, ots);
            AbsoluteLayout.SetLayoutBounds(lb1, new Microsoft.Maui.Graphics.Rect(10, 0, ots, ps.Height));
            lay4.HeightRequest = ps.Height;
        }

        lay4.Children.Add(lb1);

        Xamarin.Forms.Label lb2 = new Xamarin.Forms.Label();
        lb2.FontAutoScalingEnabled = false;
        lb2.Text = value;
        lb2.FontSize = Tools.FontSizeFromStyle(style);
        lb2.FontAttributes = Tools.FontAttributesFromStyle(style);
        lb2.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(valuecolor);
        lb2.HorizontalTextAlignment = valuealign;
        lb2.VerticalTextAlignment = TextAlignment.Center;

        if ((gFrame != null) || (gFrameS != null))
        {
            Size ps = PlatformApp.StringSize(value, style, lb2.FontSize, Tools.Width - 40 - ots - 5);
            AbsoluteLayout.SetLayoutBounds(lb2, new Microsoft.Maui.Graphics.Rect(20 + ots + 5, 0, Tools.Width - 40 - ots - 5, ps.Height));
            if (lay4.HeightRequest < ps.Height) lay4.HeightRequest = ps.Height;
        }
        else
        {
            Size ps = PlatformApp.StringSize(value, style, lb2.FontSize, Tools.Width - 20 - ots - 5);
            AbsoluteLayout.SetLayoutBounds(lb2, new Microsoft.Maui.Graphics.Rect(10 + ots + 5, 0, Tools.Width - 20 - ots - 5, ps.Height));
            if (lay4.HeightRequest < ps.Height) lay4.HeightRequest = ps.Height;
        }

        lay4.Children.Add(lb2);

        if (lay4.HeightRequest < 30)
        {
            lay4.HeightRequest = 30;
        }

        lay4.WidthRequest = Tools.Width;

        ChildAdd(lay4);  
    }

    /// <summary>
    /// Adds a row with one label, optionally followed by an image. Tapping the label calls
    /// imageclick when it is given, and so does tapping the image. The width is the screen width,
    /// less 40 inside a frame. The text is measured against that width minus 10 padding on each
    /// side and minus any image space. x is then chosen by alignment.
    /// </summary>
    public Xamarin.Forms.Label ChildAddLabel(string caption, string style, string color, TextAlignment align,
                                                          string rightimage = null, Action imageclick = null)
    {
        AbsoluteLayout lay3 = new AbsoluteLayout();

        Xamarin.Forms.Label label = new Xamarin.Forms.Label();
        label.FontAutoScalingEnabled = false;
        label.Text = caption;
        label.FontSize = Tools.FontSizeFromStyle(style);
        label.FontAttributes = Tools.FontAttributesFromStyle(style);
        label.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(color);
        label.HorizontalTextAlignment = align;

        label.VerticalTextAlignment = TextAlignment.Center;

        if (imageclick != null)
        {
            Xamarin.Forms.TapGestureRecognizer gTapped = new Xamarin.Forms.TapGestureRecognizer();
            gTapped.Tapped += (o, e) =>
            {
                imageclick();
            };

            label.GestureRecognizers.Add(gTapped);
        }

        int border = 10;
        double wi = Tools.Width;

        if ((gFrame != null) || (gFrameS != null))
        {
            wi = wi - 40;
        }

        double wi2 = wi - (border * 2);

        double x = 0;
        double wimg = 0;
        double margin = 0;

        if ((rightimage != null) && (rightimage != ""))
        {
            // The image is a square 1.4 times the line height of the sample text "999" at the
            // label's font, with a 10 gap before it.
            wimg = PlatformApp.StringSize("999", style, label.FontSize, wi2).Height;
            wimg = wimg * 1.4;
            margin = 10;
        }

        //Высота и условная ширина
        Size ps = PlatformApp.StringSize(caption, style, label.FontSize, wi2 - wimg - margin);

        int hi = ps.Height + 5;

        //Откорректируем высоту
        if ((rightimage != null) && (rightimage != "") && (hi < wimg))
        {
            hi = (int)wimg;
        }

        x = border;

        //По центру
        if (align == TextAlignment.Center)
        {
            // Centres text and image together. Example: wi 400, text 100 wide, no image: x = 150.
            x = (wi - ps.Width - wimg - margin) / 2;
        }

        //По правому краю
        if (align == TextAlignment.End)
        {
            x = (wi - ps.Width - wimg - margin) - border;
        }

        // hi and ps.Height are integers, so this is integer division. Without an image hi is
        // ps.Height + 5, giving (5 - 10) / 2 = -2, which lifts the label 2 pixels. The row height
        // set below uses ps.Height + 5 even when hi was raised for the image.
        AbsoluteLayout.SetLayoutBounds(label, new Microsoft.Maui.Graphics.Rect(x, (hi - ps.Height - 10) / 2, ps.Width + 10, ps.Height));
        label.Frame = new Microsoft.Maui.Graphics.Rect(x, (hi - ps.Height - 10) / 2, ps.Width + 10, ps.Height);

        lay3.HeightRequest = ps.Height + 5;

        lay3.Children.Add(label);

        //Вставим картинку
        if ((rightimage != null) && (rightimage != ""))
        {
            Xamarin.Forms.TapGestureRecognizer gTapped = new Xamarin.Forms.TapGestureRecognizer();
            gTapped.Tapped += (o, e) =>
            {
                if (imageclick != null)
                {
                    imageclick();
                }
            };

            Xamarin.Forms.Image im = new Xamarin.Forms.Image();
            im.Source = rightimage;
            im.GestureRecognizers.Add(gTapped);

            AbsoluteLayout.SetLayoutBounds(im, new Microsoft.Maui.Graphics.Rect(x + ps.Width + margin, 0, wimg, wimg));
            im.Frame = new Microsoft.Maui.Graphics.Rect(x + ps.Width + margin, 0, wimg, wimg);


            lay3.Children.Add(im);
        }

        lay3.WidthRequest = wi;

        ChildAdd(lay3);

        return label;
    }

    /// <summary>
    /// Adds a square image in a full-width row whose height equals the image size. size can be a
    /// fixed fraction of the screen width less 10, a percentage, or a plain number; an empty string
    /// keeps 35. Example: "50%" with Tools.Width 400 gives 200, and centred outside a frame x =
    /// (400 - 200) / 2 = 100.
    /// </summary>
    public Xamarin.Forms.Image ChildAddImage(string source, string size, TextAlignment align)
    {
        AbsoluteLayout lay3 = new AbsoluteLayout();

        Xamarin.Forms.Image im = new Xamarin.Forms.Image();

        im.Source = source;
            
        //Получаем размеры
        double wi = 35;

        if (size == "1/2") wi = Tools.Width / 2 - 10;
        else if (size == "1/3") wi = Tools.Width / 3 - 10;
        else if (size == "1/4") wi = Tools.Width / 4 - 10;
        else if (size == "1/6") wi = Tools.Width / 6 - 10;
        else if (size != "")
        {
            if (size.Contains("%"))
            {
                wi = (Tools.Width * Utils.ToInt(size.Replace("%", ""))) / 100;
            }
            else
            {
                wi = Utils.ToInt(size);
            }
        }

        lay3.WidthRequest = Tools.Width;
        lay3.HeightRequest = wi;

        //Отступы... в средине
        double wi2 = Tools.Width;

        if ((gFrame != null) || (gFrameS != null))
        {
            wi2 = wi2 - 40;
        }

        double x = 10;

        //По центру
        if (align == TextAlignment.Center)
        {
            x = (wi2 - wi) / 2;
        }

        //По правому краю
        if (align == TextAlignment.End)
        {
            x = (wi2 - wi) - 10;
        }

        AbsoluteLayout.SetLayoutBounds(im, new Microsoft.Maui.Graphics.Rect(x, 0, wi, wi));
        im.Frame = new Microsoft.Maui.Graphics.Rect(x, 0, wi, wi);

        lay3.Children.Add(im);

        ChildAdd(lay3);

        return im;
    }

    /// <summary>
    /// Empties the view and returns the cursor to the top. With topmenu true, every view, list
    /// entry and shown index is cleared. With topmenu false, rows whose ClassId is "ExMenu" are
    /// kept. ChildY is then rebuilt as 10 plus the sum of their HeightRequest, so new rows follow
    /// them.
    /// </summary>
    public void ChildClear(bool topmenu = true)
    {
        ChildInit();

        gLastSelView = null; //Снимаем выделение

        gFrameLayer.Children.Clear();

        if (topmenu)
        {
             gMainLayer.Children.Clear();
        }
        else
        {
            // Walks backwards so RemoveAt does not shift the children still to be checked.
            for (int q = gMainLayer.Children.Count; q >= 1; q--)
            {
                Xamarin.Forms.View vie;

                vie = (Xamarin.Forms.View)gMainLayer.Children[q - 1];

                // Inside this branch topmenu is false, so only the "ExMenu" ClassId decides what
                // stays.
                if (topmenu || (vie.ClassId != "ExMenu"))
                {
                    gMainLayer.Children.RemoveAt(q - 1);
                }
            }
        }

        Content.BackgroundColor = BackgroundColor;

        //Обнуляем
        if (topmenu)
        {
            gList.Clear();
            gListFrame.Clear();
            gListStatus.Clear();

            firstShown = -1;
            lastShown = -1;

            firstShownFrame = -1;
            lastShownFrame = -1;

            firstShownStatus = -1;
            lastShownStatus = -1;
        }
        else
        {
            for (int q = gList.Count; q >= 1; q--)
            {
                Xamarin.Forms.View vie;

                vie = gList[q - 1].view;

                if (topmenu || (vie.ClassId != "ExMenu"))
                {
                    gList.RemoveAt(q - 1);
                }
            }

            gListFrame.Clear();
            gListStatus.Clear();

            // The kept rows are treated as one shown range starting at index 0.
            firstShown = (gList.Count > 0) ? 0 : -1;
            lastShown = gList.Count - 1;

            firstShownFrame = -1;
            lastShownFrame = -1;

            firstShownStatus = -1;
            lastShownStatus = -1;
        }

        ScrollToAsync(0, 0, false);

        this.ChildX = 0;

        this.ChildY = 10;

        if (gList.Count > 0)
        {
            for (int i = 1; i <= gList.Count; i++)
            {
                this.ChildY += (int)gList[i - 1].view.HeightRequest;
            }
        }
    }

    /// <summary>
    /// Removes the first record holding this view. If the view is attached, it is also detached and
    /// the cursor moves back by its height (or width when horizontal). Rows after it keep their
    /// recorded rectangles. The method returns right after List.Remove, because going on with the
    /// foreach over a changed list would throw.
    /// </summary>
    public void ChildRemove(View view)
    {
        //Удаление
        foreach (var item in gList)
        {
            if (item.view == view)
            {
                if (item.isAdded)
                {
                    if (view is Xamarin.Forms.Frame)
                        gFrameLayer.Children.Remove(view);
                    else
                        gMainLayer.Children.Remove(view);

                    if (Orientation == ScrollOrientation.Horizontal)
                    {
                        ChildAddSpace(-item.rect.Width);
                    }
                    else
                    {
                        ChildAddSpace(-item.rect.Height);
                    }
                }

                gList.Remove(item);

                return;
            }
        }
    }

    /// <summary>
    /// Puts newview into the old view's record and gives it the old rectangle. It swaps the views
    /// in gMainLayer only when the old one is attached. Otherwise the next scroll pass attaches
    /// newview when it comes into range.
    /// </summary>
    public void ChildReplace(View oldview, View newview)
    {
        //Обработка замены
        foreach (var item in gList)
        {
            if (item.view == oldview)
            {
                if (item.isAdded)
                {
                    AbsoluteLayout.SetLayoutBounds(newview, item.rect);

                    gMainLayer.Children.Remove(oldview);
                    gMainLayer.Children.Add(newview);
                }

                item.view = newview;

                return;
            }
        }
    }

    /// <summary>
    /// Unlike RowCount, this does not check for a missing list, so it needs a prior ChildInit.
    /// </summary>
    public int ChildCount()
    {
        return gList.Count;
    }

    /// <summary>
    /// Unlike ItemAt, an out-of-range position throws from the list indexer instead of returning
    /// null.
    /// </summary>
    public View ChildAt(int pos)
    {
        return gList[pos].view;
    }

    /// <summary>
    /// Reads the radiogroup number from the sender cell's ClassId. Every TornevioCell row with the
    /// same positive group gets its radio flag set to whether it is the sender, and is redrawn.
    /// onchange is called for each matching cell before its content is updated. Cells whose group
    /// parses to zero or less are never touched.
    /// </summary>
    public void ChildSelectRadio(object ce, Action<TornevioCell, bool> onchange)
    {
        int radiogroup = Utils.DicValueInt(Utils.DictFromString(((TornevioCell)ce).ClassId, "", ""), "radiogroup");

        // ConvertAll takes a snapshot of the row views, so the loop reads a separate list from
        // gList.
        foreach (View lc in gList.ConvertAll(it => it.view))
        {
            if (lc is TornevioCell)
            {
                int rg = Utils.DicValueInt(Utils.DictFromString(((TornevioCell)lc).ClassId, "", ""), "radiogroup");

                if (rg > 0)
                {
                    if (rg == radiogroup)
                    {
                        if (onchange != null) onchange((TornevioCell)lc, lc == ce);

                        ((TornevioCell)lc).Content["radio"] = lc == ce;

                        ((TornevioCell)lc).UpdateContent(((TornevioCell)lc).Content);
                    }
                }
            }
        }
    }
    //child>
}
