/*
 * Stacks a drawing view and a touch panel at the same full size, and sends pan, pinch and tap
 * gestures from the panel to the drawable behind the view. When a pan starts, the drawable's
 * left/top are recorded. Each later update passes the total offset to Move, and when gMoveRect is
 * above zero, the edit rectangle and image size go out through OnEditRectChange. A tap hit-tests
 * the point last recorded by the panel's touch-begin handler. Most public setters change drawable
 * state and then invalidate the view so it repaints.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;
using Point = Microsoft.Maui.Graphics.Point;
using Size = Microsoft.Maui.Graphics.Size;
namespace Common
{
    public class SImageMap : AbsoluteLayout
    {
        /// <summary>
        /// Every call casts this view's Drawable to SImageMapDraw, so the drawable must be of that
        /// type or the cast throws.
        /// </summary>
        SImageMapBody body;
        /// <summary>
        /// Added after body, so it sits above the drawing and receives all gestures.
        /// </summary>
        STouchPanel pad;
        /// <summary>
        /// Raised on tap with the hit object's index in gList and its dictionary; while null, no
        /// hit-test is done at all.
        /// </summary>
        public Action<int, Dictionary<string, object>> OnSelectObject;
        public Action<Rect, Size> OnEditRectChange;
        public SImageMap(string backcolor)
        {
            body = new SImageMapBody(backcolor);
            pad = new STouchPanel();
            Children.Add(body);
            Children.Add(pad);
            // Both children are set to the layout's full bounds on every size change, so panel and
            // drawing share one coordinate space.
            SizeChanged += (o, e) =>
            {
                AbsoluteLayout.SetLayoutBounds(body, new Rect(0, 0, this.Bounds.Width, this.Bounds.Height));
                AbsoluteLayout.SetLayoutBounds(pad, new Rect(0, 0, this.Bounds.Width, this.Bounds.Height));
            };

            PanGestureRecognizer pangesture = new PanGestureRecognizer();
            pangesture.PanUpdated += (sender, e) => {
                // Started captures the origin once, because Running receives TotalX/TotalY
                // measured from the gesture's start rather than per-step deltas.
                if (e.StatusType == Xamarin.Forms.GestureStatus.Started)
                {
                    ((SImageMapDraw)body.Drawable).startMovePoint = new Point(((SImageMapDraw)body.Drawable).left, ((SImageMapDraw)body.Drawable).top);
                }
                if (e.StatusType == Xamarin.Forms.GestureStatus.Running)
                {
                    ((SImageMapDraw)body.Drawable).Move(e.TotalX, e.TotalY);
                    if(((SImageMapDraw)body.Drawable).gMoveRect>0)
                    {
                        if(OnEditRectChange!=null)
                        {
                            OnEditRectChange(((SImageMapDraw)body.Drawable).gRectRect, ((SImageMapDraw)body.Drawable).gImageSize);
                        }
                    }
                    body.Invalidate();
                }
            };
            PinchGestureRecognizer pinchgesture = new PinchGestureRecognizer();
            pinchgesture.PinchUpdated += (sender, e) =>
            {
                body.SetScale(e.Scale, e.ScaleOrigin);
            };
            TapGestureRecognizer tapgesture = new TapGestureRecognizer ();
            // Captured by both the tap and the touch-begin handlers; the tap uses whatever point
            // was stored most recently.
            Point gTapPoint = new Point();
            tapgesture.Tapped += (o, e) => {
                if (OnSelectObject != null)
                {
                    int p = ((SImageMapDraw)body.Drawable).ObjectPosFromPoint(gTapPoint);
                    // A negative index means nothing was hit, so no event is raised.
                    if(p>=0)
                    {
                        OnSelectObject(p, ((SImageMapDraw)body.Drawable).gList[p].dic);
                    }
                }
            };
            pad.GestureRecognizers.Add(pangesture);
            pad.GestureRecognizers.Add(pinchgesture);
            pad.GestureRecognizers.Add(tapgesture);

            // Each touch start stores the point for tap hit-testing and hands it to
            // CheckRectChange before any pan update arrives.
            pad.OnTouchBegin = (o, p) => {
                gTapPoint = new Point(p.X, p.Y);
                ((SImageMapDraw)body.Drawable).CheckRectChange(gTapPoint);
            };
        }

        public void SetImage(byte[] source)
        {
            ((SImageMapDraw)body.Drawable).SetImage(source);
            body.Invalidate();
        }
        public void SetRect(Rect rect)
        {
            ((SImageMapDraw)body.Drawable).gRectRect = rect;
            body.Invalidate();
        }
        public void SetScale(double scale, Point origin)
        {
            ((SImageMapDraw)body.Drawable).ChangeScale(scale, origin);
            body.Invalidate();
        }
        /// <summary>
        /// Resets the edit rectangle to zero size; the disabled flag is only stored in gDisabled
        /// for the drawable.
        /// </summary>
        public void EditRectInit(string color, bool disabled = false)
        {
            ((SImageMapDraw)body.Drawable).gRectColor = color;
            ((SImageMapDraw)body.Drawable).gRectRect = new Rect(0, 0, 0, 0);
            ((SImageMapDraw)body.Drawable).gDisabled = disabled;
            body.Invalidate();
        }
        /// <summary>
        /// Unlike the setters above, this and ObjectAdd do not invalidate the view, so nothing
        /// repaints here.
        /// </summary>
        public void ObjectClear()
        {
            ((SImageMapDraw)body.Drawable).ObjectClear();
        }
        public void ObjectAdd(Dictionary<string,object> dic, string caption, string bcolor, string fcolor, Rect rect)
        {
            ((SImageMapDraw)body.Drawable).ObjectAdd(dic, caption, bcolor, fcolor, rect);
        }
        public void SelectObject(int pos, string bcolor, string fcolor)
        {
            body.SelectObject(pos, bcolor, fcolor);
        }
    }
}
