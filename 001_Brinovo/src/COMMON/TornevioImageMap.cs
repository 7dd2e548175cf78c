/*
 * Shows a zoomable, pannable image with labelled rounded markers placed in image pixel
 * coordinates, plus an optional draggable selection rectangle with corner handles. SImageMapDraw
 * holds all view state: the fit factor k computed in Draw, the user zoom scale and the pan offset
 * left/top. Every screen position is the image coordinate times scale times k, plus that offset.
 * Hit testing, handle detection and dragging reuse the k from the latest Draw, so they assume the
 * view has been drawn at least once. SImageMapBody wraps the drawable in a GraphicsView and adds
 * image loading, zooming and single-marker highlighting.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Controls;
using Point = Microsoft.Maui.Graphics.Point;
using Size = Microsoft.Maui.Graphics.Size;
using System.Collections.Generic;
using System.IO;
using System;

namespace Common;

/// <summary>
/// One marker. rect is in the source image's pixel coordinates, and dic is the caller's payload,
/// stored but not read here.
/// </summary>
public class SImageMapObject
{
    public Dictionary<string, object> dic;
    public string caption;
    public string bcolor;
    public string fcolor;
    public Rect rect;
}

class SImageMapDraw : IDrawable
{

    /// <summary>
    /// User zoom applied on top of the fit factor k; 1 shows the whole image fitted.
    /// </summary>
    public double scale = 1;

    public string backColor;
    public byte[] Source;

    private IImage img;

    /// <summary>
    /// Pan offset at the start of a gesture; Move adds the drag delta to it.
    /// </summary>
    public Point startMovePoint;
    public double left;
    public double top;
    public List<SImageMapObject> gList;

    private double Width = 100;
    private double Height = 100;

    /// <summary>
    /// Fit factor: the smaller of view width over image width and view height over image height.
    /// Example: a 400x300 view and an 800x400 image give 0.5 and 0.75, so k = 0.5.
    /// </summary>
    private double k;
    
    /// <summary>
    /// Selection rectangle in image pixels; a width of 0 or less makes Draw reset it to the centred
    /// half-size default.
    /// </summary>
    public Rect    gRectRect;

    public   string gRectColor = "";
    /// <summary>
    /// Snapshot taken by CheckRectChange; Move computes the new rectangle from it plus the total
    /// delta, not step by step.
    /// </summary>
    private Rect   gRectRectOld;
    public  bool  gDisabled;
    public Point gTapPoint;

    /// <summary>
    /// Which part a drag moves: 0 for none (pan), 1 top-left, 2 top-right, 3 bottom-right, 4
    /// bottom-left handle, 5 the whole rectangle.
    /// </summary>
    public int    gMoveRect;

    public Size gImageSize;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {

        Width = dirtyRect.Width;
        Height = dirtyRect.Height;

        Color backgroundColor = Color.FromArgb(backColor);
        canvas.FillColor = backgroundColor;
        canvas.FillRectangle(new RectF(0, 0, dirtyRect.Width, dirtyRect.Height));

        if (img != null)
        {

            k = dirtyRect.Width / img.Width;
            var k2 = dirtyRect.Height / img.Height;

            if (k > k2) k = k2;

            canvas.ClipRectangle(dirtyRect);
                
            canvas.DrawImage(img, (float)left, (float)top, (float)(img.Width * k*scale), (float)(img.Height * k*scale));

            gImageSize = new Size((int)img.Width, (int)img.Height);

            if (gList == null) gList = new List<SImageMapObject>();

            foreach (SImageMapObject o in gList)
            {
                Rect r = new Rect(o.rect.X * scale * k + left, o.rect.Y * scale * k + top, o.rect.Width * scale * k, o.rect.Height * scale * k);

                // Only markers that overlap the area being repainted are drawn.
                if (dirtyRect.IntersectsWith((RectF)r))
                {

                    // Corners use 20% of the marker height, at least 2; captions use half the
                    // height as their font size.
                    double cornerRadius = (double)r.Height * 0.2;
                    if (cornerRadius < 2) cornerRadius = 2;

                    canvas.FillColor = Color.FromArgb(o.bcolor);
                    canvas.FillRoundedRectangle(r, cornerRadius);

                    canvas.FontColor = Color.FromArgb(o.fcolor);

                    canvas.FontSize = (float)(r.Height * 0.5);

                    canvas.Font = Microsoft.Maui.Graphics.Font.Default;
                    canvas.DrawString(o.caption, (float)r.X, (float)r.Y, (float)r.Width, (float)r.Height, Microsoft.Maui.Graphics.HorizontalAlignment.Center, Microsoft.Maui.Graphics.VerticalAlignment.Center);
                };

            };

            if(gRectColor != "" && img != null && !gDisabled)
            {

				// The default selection covers the middle half; for an 800x400 image that is
				// origin 200,100 with size 400x200.
				if (gRectRect.Width <= 0) gRectRect = new Rect(img.Width/4, img.Height / 4, img.Width / 2, img.Height / 2);

				Rect r = new Rect(gRectRect.X * scale * k + left, gRectRect.Y * scale * k + top, gRectRect.Width * scale * k, gRectRect.Height * scale * k);

			    // Tints the whole image with the selection color at low alpha (the "20" prefix is
			    // the alpha byte), then redraws the image clipped to the selection so that area
			    // looks untinted.
			    canvas.FillColor = Color.FromArgb("20"+gRectColor);
                canvas.FillRectangle((float)left, (float)top, (float)(img.Width * k * scale), (float)(img.Height * k * scale));
			  
                canvas.SaveState();
			    canvas.ClipRectangle((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);
			    canvas.DrawImage(img, (float)left, (float)top, (float)(img.Width * k * scale), (float)(img.Height * k * scale));
			    canvas.RestoreState();


			    canvas.StrokeColor = Color.FromArgb(gRectColor);
			    canvas.StrokeDashPattern = new float[] { 5, 5 };
			    canvas.StrokeSize = 2;

			    canvas.FillColor = Color.FromArgb(gRectColor);

			    canvas.DrawRectangle((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);

				// Handles are radius-15 circles on the four corners, matching the 30x30 hit
				// squares in CheckRectChange.
				canvas.FillCircle((float)r.X, (float)r.Y, 15);
				canvas.FillCircle((float)r.X, (float)(r.Y + r.Height), 15);
				canvas.FillCircle((float)(r.X + r.Width), (float)r.Y, 15);
				canvas.FillCircle((float)(r.X + r.Width), (float)(r.Y + r.Height), 15);

			};

		};

    }

    /// <summary>
    /// Returns the list index of the first marker that contains p and overlaps the last drawn view
    /// area, or -1. The index counts every marker, including skipped ones.
    /// </summary>
    public int ObjectPosFromPoint(Point p)
    {

        if (gList == null) return -1;

        int i = 0;

        Tools.DebugWriteLine("ObjectPosFromPoint p=" + p.X.ToString()+"x"+p.Y.ToString());

        Rect rect = new Rect(0, 0, Width, Height);

        foreach (SImageMapObject o in gList)
        {

            Rect r = new Rect(o.rect.X * scale * k + left, o.rect.Y * scale * k + top, o.rect.Width * scale * k, o.rect.Height * scale * k);

            if (rect.IntersectsWith(r))
            {

                Tools.DebugWriteLine("SearchIn r=" + r.X.ToString()+"x"+r.Y.ToString()+"-" + (r.X + r.Width).ToString()+"x"+(r.Y + r.Height).ToString());

                if (r.Contains(p))
                {
                    return i;
                }                
            };

            i++;

        };

        return -1;
    }

    public void CheckRectChange(Point p)
    {

        gMoveRect = 0;
        // Snapshots the rectangle before the hit test, so Move works from the state at gesture
        // start even when nothing is hit.
        gRectRectOld = gRectRect;

        if (gRectColor == "") return;

        Rect r = new Rect(gRectRect.X * scale * k + left, gRectRect.Y * scale * k + top, gRectRect.Width * scale * k, gRectRect.Height * scale * k);
        Rect r1 = new Rect(gRectRect.X * scale * k + left - 15, gRectRect.Y * scale * k + top - 15, 30, 30);
        Rect r2 = new Rect(gRectRect.X * scale * k + left - 15 + gRectRect.Width * scale * k, gRectRect.Y * scale * k + top - 15, 30, 30);
        Rect r3 = new Rect(gRectRect.X * scale * k + left - 15 + gRectRect.Width * scale * k, gRectRect.Y * scale * k + top - 15 + gRectRect.Height * scale * k, 30, 30);
        Rect r4 = new Rect(gRectRect.X * scale * k + left - 15, gRectRect.Y * scale * k + top - 15 + gRectRect.Height * scale * k, 30, 30);

        // Corner handles are checked before the body, so a press near a corner resizes the
        // rectangle instead of moving it.
        if (r1.Contains(p))
        {
            gMoveRect = 1;
            return;
        };

        if (r2.Contains(p))
        {
            gMoveRect = 2;
            return;
        };

        if (r3.Contains(p))
        {
            gMoveRect = 3;
            return;
        };

        if (r4.Contains(p))
        {
            gMoveRect = 4;
            return;
        };

        if (r.Contains(p))
        {
            gMoveRect = 5;
            return;
        };

    }

    public void SetImage(byte[] source)
    {
        img = PlatformImage.FromStream(new MemoryStream(source));
    }

    /// <summary>
    /// dx and dy are the total screen offset since the gesture began; dividing by scale*k turns
    /// them into image pixels. Example: scale 2, k 0.5 and dx 10 move 10 image pixels.
    /// </summary>
    public void Move(double dx, double dy)
    {

        if (img == null) return;

        if (gMoveRect > 0)
        {
            // The dragged corner follows the pointer and the opposite corner stays put: the
            // top-left handle shifts X and Y by the delta and shrinks Width and Height by the same
            // amount.
            if (gMoveRect == 1)
            {
				gRectRect.Width = gRectRectOld.Width - dx/(scale*k);
				gRectRect.Height = gRectRectOld.Height - dy / (scale * k);
				gRectRect.X = gRectRectOld.X + dx / (scale * k);
				gRectRect.Y = gRectRectOld.Y + dy / (scale * k);
			};

			if (gMoveRect == 2)
			{
				gRectRect.Width = gRectRectOld.Width + dx / (scale * k);
				gRectRect.Height = gRectRectOld.Height - dy / (scale * k);
				gRectRect.Y = gRectRectOld.Y + dy / (scale * k);
			};

			if (gMoveRect == 3)
			{
				gRectRect.Width = gRectRectOld.Width + dx / (scale * k);
				gRectRect.Height = gRectRectOld.Height + dy / (scale * k);
				
			};

			if (gMoveRect == 4)
			{
				gRectRect.Width = gRectRectOld.Width - dx / (scale * k);
				gRectRect.Height = gRectRectOld.Height + dy / (scale * k);
				gRectRect.X = gRectRectOld.X + dx / (scale * k);
			};

			if(gMoveRect == 5)
			{
				gRectRect.X = gRectRectOld.X + dx / (scale * k);
				gRectRect.Y = gRectRectOld.Y + dy / (scale * k);
			};

			return;
		};

        // No handle was hit, so the whole image is panned.
        left = startMovePoint.X + dx;
        top = startMovePoint.Y + dy;
    }

    /// <summary>
    /// Zooms about a point given as fractions of Tools.Width and Tools.Height, keeping the image
    /// point under it fixed. Example: Tools.Width 400, origin.X 0.5, left 0, scale 1, scl 2 gives
    /// 200 - (200 - 0) / 1 * 2 = -200.
    /// </summary>
    public void ChangeScale(double scl, Point origin) {

        var oldScale = scale;

        scale = scale * scl;
        double nx = origin.X * Tools.Width - ((origin.X * Tools.Width - left) / oldScale)*scale;
        double ny = origin.Y * Tools.Height - ((origin.Y * Tools.Height - top) / oldScale) * scale;
        left = nx;
        top = ny;
        // Resets the pan start so the next drag continues from the zoomed offset.
        startMovePoint.X = left;
        startMovePoint.Y = top;
    }

    public void ObjectClear()
    {
        if(gList == null) gList = new List<SImageMapObject>();
        gList.Clear();
    }

    public void ObjectAdd(Dictionary<string, object>dic, string caption, string bcolor, string fcolor, Rect rect)
    {

        // Creates the list on first use.
        if (gList == null) gList = new List<SImageMapObject>();

        SImageMapObject o = new SImageMapObject();

        o.dic = dic;

        o.fcolor = fcolor;
        o.bcolor = bcolor;
        o.rect = rect;
        o.caption = caption;

        gList.Add(o);

    }

}

/// <summary>
/// GraphicsView host for SImageMapDraw. SetImage and SetScale repaint, but ObjectClear and
/// ObjectAdd do not, so the caller must invalidate after changing markers.
/// </summary>
class SImageMapBody : GraphicsView
{

    private string gActiveBColor;
    private string gActiveFColor;
    private int    gActive = -1;

    public SImageMapBody(string backcolor)
    {

        SImageMapDraw m1 = new SImageMapDraw();
        m1.backColor = backcolor;
        Drawable = m1;

    }

    public void SetImage(byte[] source)
    {
        ((SImageMapDraw)Drawable).SetImage(source);
        Invalidate();
    }

    public void SetScale(double scale, Point origin)
    {
        ((SImageMapDraw)Drawable).ChangeScale(scale, origin);
        Invalidate();
    }

    public void ObjectClear()
    {
        ((SImageMapDraw)Drawable).ObjectClear();
    }

    public void ObjectAdd(Dictionary<string, object> dic, string caption, string bcolor, string fcolor, Rect rect)
    {
        ((SImageMapDraw)Drawable).ObjectAdd(dic, caption, bcolor, fcolor, rect);
    }

    /// <summary>
    /// Highlights one marker by swapping in new colors, after restoring the previously highlighted
    /// marker's saved colors; a pos at or beyond the marker count changes nothing.
    /// </summary>
    public void SelectObject(int pos, string bcolor, string fcolor)
    {

        if(((SImageMapDraw)Drawable).gList.Count > pos)
        {
            if(gActive >= 0) {
                if(((SImageMapDraw)Drawable).gList.Count > gActive)
                {
                    ((SImageMapDraw)Drawable).gList[gActive].bcolor = gActiveBColor;
                    ((SImageMapDraw)Drawable).gList[gActive].fcolor = gActiveFColor;
                };
            };

            gActive = pos;
            gActiveBColor = ((SImageMapDraw)Drawable).gList[pos].bcolor;
            gActiveFColor = ((SImageMapDraw)Drawable).gList[pos].fcolor;

            ((SImageMapDraw)Drawable).gList[pos].bcolor = bcolor;
            ((SImageMapDraw)Drawable).gList[pos].fcolor = fcolor;
            Invalidate();
        };

    }

}
