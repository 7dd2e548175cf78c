/*
 * Custom-drawn MAUI controls built on GraphicsView. Each public view owns an internal IDrawable
 * holding its drawing state. Its setters and Correct methods copy values into that drawable and
 * call Invalidate to redraw. SProgress draws a progress ring for a current/max ratio, and SFrame
 * draws a shadowed rounded rectangle, clipped in some modes. SLabel draws an ellipse or rounded
 * rectangle with text and an optional tap action. The button drawable centres an optional left
 * image, a caption and an optional right image as one group. The remaining classes only carry data
 * or callbacks.
 */
using Microsoft.Maui.Controls;
using Point = Microsoft.Maui.Graphics.Point;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace Common;

/// <summary>
/// Colors are hex strings given to Color.FromArgb. Current and Max decide how much of the ring is
/// filled.
/// </summary>
internal class SProgressDraw : IDrawable
{
    public string backColor;
    public string foreColor;

    public float Current = 0f;
    public float Max = 0f;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {

        canvas.FillColor = Color.FromArgb(backColor);
        canvas.FillRectangle(0, 0, dirtyRect.Width, dirtyRect.Height);
        canvas.FillColor = Color.FromArgb(foreColor);

        // grad is the filled angle in degrees. Example: Max 200 and Current 50 give 360 / 200 * 50
        // = 90. With Max at 0 it stays 1, so a one-degree sliver is drawn.
        float grad = 1;
        if (Max > 0)
        {
            grad = 360 / Max * Current;
        }

        Tools.DebugWriteLine("pro=" + grad);

        PathF path = new PathF();
        // At 360 or more the arc would wrap, so a full circle is drawn instead. Below that the
        // shape is a wedge from the centre, bounded by an arc that starts at 90 degrees.
        if (grad < 360)
        {
            path.MoveTo(dirtyRect.Width / 2f, dirtyRect.Height / 2f);
            path.AddArc(0, 0, dirtyRect.Width, dirtyRect.Height, 90, 90 - grad, true);
            path.LineTo(dirtyRect.Width / 2f, dirtyRect.Height / 2f);
        }
        else
        {
            path.AppendCircle(dirtyRect.Width / 2f, dirtyRect.Height / 2f, dirtyRect.Height / 2f);
        }
        path.Close();

        canvas.FillPath(path);
        canvas.FillColor = Color.FromArgb(backColor);
        // Painting the background ellipse 5 units in from each edge covers the wedge's middle, so
        // only a 5-unit ring shows the progress.
        canvas.FillEllipse(5, 5, dirtyRect.Width - 10, dirtyRect.Height - 10);

    }

}
/// <summary>
/// Прогрессер
/// При прогрессировании тупо перерисовываем всю таблицу , так как грамотно через observableobject сложно
/// </summary>
public class SProgress : GraphicsView
{

    /// <summary>
    /// back and fore are hex color strings kept by the drawable. Until setProgress is called, Max
    /// is 0 and only the one-degree sliver shows.
    /// </summary>
    public SProgress(string back, string fore)
    {

        var drawable = new SProgressDraw();
        drawable.backColor = back;
        drawable.foreColor = fore;
        Drawable = drawable;
    }

    public void setProgress(double current, double max)
    {
        ((SProgressDraw)Drawable).Current = (float)current;
        ((SProgressDraw)Drawable).Max = (float)max;
        // Invalidate makes the view call Draw again with the new values. Without it the ring keeps
        // showing the old state.
        Invalidate();
    }


}

/// <summary>
/// Plain data holder for one cell's key, text, style, colors, alignment, rectangle and measured
/// sizes. It has no behaviour.
/// </summary>
public class SCellObject
{
    public string Key;
    public string Text;
    public string FontStyle;
    public double FontSize;
    public string TextType;
    public string Color;
    public string KeyColor;
    public string Align;
    public Rect Rect;
    public System.Drawing.Size Size;
    public System.Drawing.Size KeySize;
    public System.Drawing.Size SizeOptimal;
}

/// <summary>
/// Pairs a section index with a row index. The constructor only stores them.
/// </summary>
public class SCellPos
{
    public int section;
    public int row;
    public SCellPos(int sect, int ro)
    {
        section = sect;
        row = ro;
    }
}

/// <summary>
/// рамка для подъезда и контейнера
/// </summary>
internal class SFrameDraw : IDrawable
{
    /// <summary>
    /// Selects the drawing mode. Mode 0 draws the whole frame inset 10 from the top and bottom, and
    /// modes 1 to 3 clip it so only part shows. Any other value sets the colors and shadow but
    /// fills nothing.
    /// </summary>
    public int Regim;
    public string FrameColor = "";

    public int BorderWidth;
    public int CornerRadius;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {

        // An empty FrameColor is replaced by the default and stored back into the field, so later
        // draws keep that color.
        if (FrameColor == "")
        {
            FrameColor = Tools.ColorRenlevexFrame;
        }
        // The shadow uses a color 10 darker than the frame, with zero offset and blur 20, so it
        // spreads evenly on every side.
        var FrameColorSh = Utils.ColorDarker(FrameColor, 10);
        var BackColor = Tools.ColorRenlevexBackground;

        canvas.FillColor= Color.FromArgb(FrameColor);
        canvas.StrokeColor = Color.FromArgb(FrameColor);

        canvas.SetShadow(new SizeF(0, 0), 20, Color.FromArgb(FrameColorSh));

        if (Regim == 0)
        {
            // Example: Width 300, Height 100 and BorderWidth 10 give a rectangle at (10, 10) sized
            // 280 by 80.
            var param = new RectF(BorderWidth, 10, dirtyRect.Width - BorderWidth * 2, dirtyRect.Height - 20);
            canvas.FillRoundedRectangle(param, CornerRadius);
        }
        if (Regim == 1)
        {
            // Mode 1 shows only the top 30 units of a 200-tall rounded rectangle, so only its
            // upper part appears.
            canvas.ClipRectangle(0, 0, dirtyRect.Width, 30);
            canvas.FillRoundedRectangle(new RectF(BorderWidth, 10, dirtyRect.Width - BorderWidth * 2, 200), CornerRadius);
        }
        if (Regim == 2)
        {
            canvas.ClipRectangle(0, 0, dirtyRect.Width, dirtyRect.Height);
            // Mode 2 extends the rectangle 30 above and 30 below the view, so its rounded corners
            // fall outside the clip and only the straight side edges remain.
            canvas.FillRoundedRectangle(new RectF(BorderWidth, -30, dirtyRect.Width - BorderWidth * 2, dirtyRect.Height + 60), CornerRadius);
        }
        if (Regim == 3)
        {
            canvas.ClipRectangle(0, 0, dirtyRect.Width, 30);
            // Mode 3 starts 20 above the view and is clipped to the top 30 units. With the default
            // radius of 20, its top corners lie outside the visible strip.
            canvas.FillRoundedRectangle(new RectF(BorderWidth, -20, dirtyRect.Width - BorderWidth * 2, dirtyRect.Height + 10), CornerRadius);
        }
    }
}

/// <summary>
/// Regim is fixed at construction. Border width, corner radius and color can change later through
/// the properties, and each setter triggers a redraw.
/// </summary>
public class SFrame : GraphicsView
{
    private int borderwidth = 10;
    public int BorderWidth
    {
        get { return borderwidth; }
        set
        {
            borderwidth = value;
            ((SFrameDraw)Drawable).BorderWidth = borderwidth; Invalidate();
        }
    }
    private int cornerradius = 20;
    public int CornerRadius
    {
        get { return cornerradius; }
        set { cornerradius = value; ((SFrameDraw)Drawable).CornerRadius = cornerradius; Invalidate(); }
    }
    private string framecolor = "";
    public string FrameColor
    {
        get { return framecolor; }
        set { framecolor = value; ((SFrameDraw)Drawable).FrameColor = framecolor; Invalidate(); }
    }

    public SFrame(int regim, int borderwidth=10, int cornerradius=20)
    {
        var drawable = new SFrameDraw();
        drawable.Regim = regim;
        drawable.BorderWidth = borderwidth;
        drawable.CornerRadius = cornerradius;
        Drawable = drawable;
    }


}


/// <summary>
/// Only declares touch callbacks that take the sender and a point, or two points for a move. The
/// class never invokes them itself.
/// </summary>
public class STouchPanel : AbsoluteLayout
{
    public Action<object, Point> OnTouchBegin;
    public Action<object, Point> OnTouchEnd;
    public Action<object, Point, Point> OnTouchMove;
}

/// <summary>
/// Draw state for SLabel. The defaults give a red ellipse with white text, no border and no margin.
/// </summary>
internal class SLabelDraw : IDrawable
{
    public string backcolor = "FF0000";
    public string textcolor = "FFFFFF";
    public string bordercolor = "FFFFFF";
    public string text = "";
    public int textsize = 12;
    public double borderwidth = 0;
    public double cornerradius = 0;
    public double margin = 0;
    public SLabelType type = SLabelType.Ellipce;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        canvas.FillColor = Color.FromArgb(backcolor);
        if (type == SLabelType.Ellipce)
        {
            // The ellipse is shrunk by margin on every side. Example: a 100 by 40 view with margin
            // 5 gives a 90 by 30 ellipse at (5, 5).
            canvas.FillEllipse(new Rect((float)(dirtyRect.Left+margin), (float)(dirtyRect.Top + margin), (float)(dirtyRect.Width-margin*2), (float)(dirtyRect.Height - margin*2)));
        }
        if (type == SLabelType.RoundRect)
        {
            // Without a positive cornerradius, the radius is 20% of the height, truncated. A
            // 45-tall label gets 9.
            int crn = (int)((float)dirtyRect.Height * 0.2);
            if (cornerradius > 0)
            {
                crn = (int)cornerradius;
            }
            // The fill and the border are both inset 2 units, so a stroke up to 4 wide, which
            // extends half its width outward, is not cut at the view edge.
            canvas.FillRoundedRectangle(new RectF(dirtyRect.X + 2, dirtyRect.Y + 2, dirtyRect.Width - 4, dirtyRect.Height - 4), crn);
            if (borderwidth > 0)
            {
                canvas.StrokeColor = Color.FromArgb(bordercolor);
                canvas.StrokeSize = (float)borderwidth;
                canvas.DrawRoundedRectangle(new RectF(dirtyRect.X + 2, dirtyRect.Y + 2, dirtyRect.Width - 4, dirtyRect.Height - 4), crn);
            }
        }
        if (text != "")
        {
            canvas.FontColor = Color.FromArgb(textcolor);
            canvas.FontSize = textsize;
            canvas.Font = Microsoft.Maui.Graphics.Font.Default;
            // Text is drawn after the shape, so it sits on top. It is aligned top-left within the
            // full rectangle, not centred.
            canvas.DrawString(text, dirtyRect.X, dirtyRect.Y , dirtyRect.Width, dirtyRect.Height, HorizontalAlignment.Left, VerticalAlignment.Top);
        }
    }


}


/// <summary>
/// управляющий тумблер с надписью, закругленной
/// </summary>
public class SLabel : GraphicsView
{
    /// <summary>
    /// These public fields match the drawable only after CorrectRoundRect runs. Assigning them
    /// directly does not change what is drawn.
    /// </summary>
    public double BorderWidth = 1;
    public string BorderColor = "FFFFFF";
    public double CornerRadius=20;

    /// <summary>
    /// textsize is truncated to an int for the drawable. A non-null click adds a tap recognizer
    /// that invokes it on every tap.
    /// </summary>
    public SLabel(SLabelType type, string backcolor, string textcolor = "FFFFFF", string text = "", double textsize = 12, Action click=null)
    {
        var drawable = new SLabelDraw();
        drawable.backcolor = backcolor;
        drawable.textcolor = textcolor;
        drawable.text = text;
        drawable.textsize = (int)textsize;
        drawable.type = type;
        Drawable = drawable;

        if (click != null)
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += (object o, TappedEventArgs e) => click();
            GestureRecognizers.Add(tap);
        }

    }

    public void CorrectRoundRect(double borderwidth, string bordercolor, double cornerradius)
    {
        BorderWidth = borderwidth;
        BorderColor = bordercolor;
        CornerRadius = cornerradius;
        ((SLabelDraw)Drawable).borderwidth = borderwidth;
        ((SLabelDraw)Drawable).bordercolor= bordercolor;
        ((SLabelDraw)Drawable).cornerradius = cornerradius;
        Invalidate();
    }
    /// <summary>
    /// Only the Ellipce type reads margin. The RoundRect path uses its own fixed 2-unit inset.
    /// </summary>
    public void CorrectEllipce(double margin)
    {
        ((SLabelDraw)Drawable).margin = margin;
        Invalidate();
    }

}



/// <summary>
/// Fills the view with a rounded background and draws the caption, optionally flanked by a left and
/// a right image, centred as one group. Style, colors and corner radius come from gtype, and
/// non-empty gbackcolor and gforecolor override the computed colors.
/// </summary>
internal class TornevioButtonDraw : IDrawable
{

    public bool gimagebig = false;
    public string grightimage = "";
    public string gimage = "";
    public string gcaption = "";
    public string gbackcolor = "";
    public string gforecolor = "";

    public TornevioButtonType gtype = TornevioButtonType.Blue;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        // The type checks run in order and later ones win. For example, MenuDot starts with Bold
        // on gray, then gets the dotted background, then an empty font style and gray text.
        string fontstyle = "Bold";
        if (gtype == TornevioButtonType.Blue || gtype == TornevioButtonType.Disabled)
        {
            fontstyle = "BigBold";
        }
        if (gtype == TornevioButtonType.BlueSmall)
        {
            fontstyle = "";
        }
        string strokecolor = "";
        string strokestyle = "";
        int strokewidth = 0;
        string backcolor = Tools.ColorRenlevexButtonGray;
        if (gtype == TornevioButtonType.Blue || gtype == TornevioButtonType.BlueSmall)
        {
            backcolor = Tools.ColorRenlevexBlue;
        }
        if (gtype == TornevioButtonType.Dot || gtype == TornevioButtonType.MenuDot)
        {
            backcolor = Tools.ColorRenlevexBackground;
            strokecolor = Tools.ColorRenlevexButtonDot;
            strokestyle = "DOT";
            strokewidth = 1;
        }
        if (gtype == TornevioButtonType.MenuInactive || gtype == TornevioButtonType.MenuDot)
        {
            fontstyle = "";
        }
        if (gtype == TornevioButtonType.DotPopup)
        {
            backcolor = Tools.ColorRenlevexFrame;
            strokecolor = Tools.ColorRenlevexButtonDot;
            strokestyle = "DOT";
            strokewidth = 1;
        }

        string forecolor = "FFFFFF";
        // Size and attributes come from the final font style, because every change to fontstyle
        // happens above this line.
        double fontsize = Tools.FontSizeFromStyle(fontstyle);
        var fontattr = Tools.FontAttributesFromStyle(fontstyle);
        if (gtype == TornevioButtonType.Disabled || gtype == TornevioButtonType.DisabledSmall)
        {
            backcolor = Tools.ColorRenlevexButtonDisabled;
        }
        if (gtype == TornevioButtonType.BlueSmall)
        {
            forecolor = "FFFFFF";
        }
        if (gtype == TornevioButtonType.Gray || gtype == TornevioButtonType.GrayBlueSmall)
        {
            forecolor = Tools.ColorRenlevexBlue;
        }
        if (gtype == TornevioButtonType.Dot || gtype == TornevioButtonType.DotPopup)
        {
            forecolor = Tools.ColorRenlevexBlue;
        }
        if (gtype == TornevioButtonType.MenuActive || gtype == TornevioButtonType.GraySmall)
        {
            forecolor = Tools.ColorRenlevexText;
        }
        if (gtype == TornevioButtonType.MenuInactive || gtype == TornevioButtonType.MenuDot)
        {
            forecolor = Tools.ColorRenlevexGrayText;
        }
        if (gtype == TornevioButtonType.Disabled || gtype == TornevioButtonType.DisabledSmall)
        {
            forecolor = Tools.ColorRenlevexBackground;
        }

        if (gbackcolor != "")  backcolor = gbackcolor;
        if (gforecolor != "") forecolor = gforecolor;

        // Measures the caption with a width limit of 1000. The result positions both images and
        // the text box.
        System.Drawing.Size strsize = PlatformApp.StringSize(gcaption, fontstyle, fontsize, 1000);

        int imagewidth = 0;
        int rightimagewidth = 0;
        if (gimage != "" && gimage != null)
        {
            imagewidth = 35;
            if (gimagebig)
            {
                imagewidth = 65;
            }
        }
        if (grightimage != null && grightimage != "")
        {
            rightimagewidth = 35;
        }

        // startx centres the caption plus both image widths. Example: a 300-wide view, a 100-wide
        // caption, a 35 left image and no right image give (300 - 135) / 2 = 82.5.
        float startx = (dirtyRect.Width - (strsize.Width + imagewidth + rightimagewidth)) / 2f;
        double cornerraduis = 20;

        if (gtype == TornevioButtonType.BlueSmall || gtype == TornevioButtonType.GraySmall || gtype == TornevioButtonType.GrayBlueSmall || gtype==TornevioButtonType.DisabledSmall)
        {
            cornerraduis = 16;
        }

        canvas.FillColor = Color.FromArgb(backcolor);
        canvas.FillRoundedRectangle(new Rect(0, 0, dirtyRect.Width, dirtyRect.Height), cornerraduis);

        if (strokestyle == "DOT")
        {
            canvas.StrokeColor = Color.FromArgb(strokecolor);
            canvas.StrokeDashPattern = new float[] { 3, 3 };
            canvas.StrokeSize = strokewidth;
            canvas.DrawRoundedRectangle(new Rect(0, 0, dirtyRect.Width, dirtyRect.Height), cornerraduis);
        }

        if (gimage != null && gimage != "")
        {

            IImage pic = null;
            // Names starting with http are downloaded synchronously inside Draw. Any other name is
            // read as an embedded resource named by the app name plus .Resources.Images.
            if (gimage.Length > 5 && gimage.Substring(0, 4).ToLower() == "http")
            {
                using (WebClient client = new WebClient())
                {
                    var bytes = client.DownloadData(gimage);
                    Stream stream = new MemoryStream(bytes);
                    pic = PlatformImage.FromStream(stream);
                }
            }
            else
            {
                // ресурсы берем из <resources prefix>
                var assembly1 = GetType().GetTypeInfo().Assembly;
                // если вылетает Вы - то в файле ресурсов .resx заданы неправильные кавычки
                if (assembly1.GetManifestResourceNames().ToList().IndexOf(AppInfo.Current.Name + ".Resources.Images" + "." + gimage) < 0)
                {
                    // A missing resource only raises an error dialog. Execution then continues to
                    // open the stream for that name.
                    Tools.MessageDialog(MessageDialogType.Error, "Проблема с ресурсом", "Ресурс " + AppInfo.Current.Name + ".Resources.Images" + "." + gimage + " не найден.", "OK", "");
                }
                using (var stream = assembly1.GetManifestResourceStream(AppInfo.Current.Name + ".Resources.Images" + "." + gimage))
                {
                    pic = PlatformImage.FromStream(stream);
                }
            }
            if (pic != null)
            {
                // A normal image goes in a 30 by 30 box 5 left of startx, and a big one in a 60 by
                // 60 box at startx. Both are centred vertically.
                var picrect = new Rect(startx - 5, (dirtyRect.Height - 30f) / 2f, 30, 30);
                if (gimagebig)
                {
                    picrect = new Rect(startx, (dirtyRect.Height - 60f) / 2f, 60, 60);
                }
                // масштабирует в имеющемся прямоугольнике
                var imsize = new System.Drawing.Size((int)picrect.Width, (int)picrect.Height);
                // If the image size cannot be read, the box size is used, which gives scale 1.
                try
                {
                    imsize = new System.Drawing.Size((int)pic.Width, (int)pic.Height);
                }
                catch
                {

                }
                // Scales by the larger ratio, so the image fits inside the box and keeps its
                // aspect ratio. Example: a 120 by 60 image in a 30 box gives scale 4, a 30 by 15
                // result and a vertical offset of 7.5.
                double scale = Math.Max(imsize.Width / picrect.Width, imsize.Height / picrect.Height);
                picrect = new Rect(picrect.X + (picrect.Width - imsize.Width / scale) / 2, picrect.Y + (picrect.Height - imsize.Height / scale) / 2, imsize.Width / scale, imsize.Height / scale);
                canvas.DrawImage(pic, (float)picrect.X, (float)picrect.Y, (float)picrect.Width, (float)picrect.Height);
            }
        }

        if (grightimage != null && grightimage != "")
        {

            IImage pic = null;
            var assembly1 = GetType().GetTypeInfo().Assembly;
            if (assembly1.GetManifestResourceNames().ToList().IndexOf(AppInfo.Current.Name + ".Resources.Images" + "." + grightimage) < 0)
            {
                Tools.MessageDialog(MessageDialogType.Error, "Проблема с ресурсом", "Ресурс " + AppInfo.Current.Name + ".Resources.Images" + "." + grightimage + " не найден.", "OK", "");
            }
            using (var stream = assembly1.GetManifestResourceStream(AppInfo.Current.Name + ".Resources.Images" + "." + grightimage))
            {
                pic = PlatformImage.FromStream(stream);
            }
            if (pic != null)
            {
                // The right image sits 5 past the end of the caption, after the left image's
                // width.
                var picrect = new Rect(startx + imagewidth + strsize.Width + 5, (dirtyRect.Height - 30f) / 2f, 30, 30);
                canvas.DrawImage(pic, (float)picrect.X, (float)picrect.Y, (float)picrect.Width, (float)picrect.Height);
            }
        }
        // The text box widens the measured caption by 5 on each side and spans the full height.
        // The caption is centred within it.
        var textrect = new Rect(startx + imagewidth - 5, 0, strsize.Width + 10, dirtyRect.Height);

        canvas.FontColor = Color.FromArgb(forecolor);
        canvas.FontSize = (float)fontsize;
        canvas.Font = Microsoft.Maui.Graphics.Font.Default;
        if (fontattr == FontAttributes.Bold)
        {
            canvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;
        }

        canvas.DrawString(gcaption, (float)textrect.X, (float)textrect.Y, (float)textrect.Width, (float)textrect.Height, HorizontalAlignment.Center, VerticalAlignment.Center);
    }

}

/// <summary>
/// Plain data holder: a numeric value with a label, an xlabel and a color string for each.
/// </summary>
public class TornevioChartValue
{
    public double value;
    public string label;
    public string color;
    public string labelcolor;
    public string xlabel;
    public string xlabelcolor;
}
