/*
 * Renders a list-style row on a GraphicsView from a string-keyed dictionary. The row has a left
 * column with a caption and up to four detail lines, optional key/value subdetail rows under it, a
 * right column of up to two texts, and optional 25-pixel icons at either edge.
 * TornevioCellQuick.UpdateContent measures every text with PlatformApp.StringSize, decides the
 * column widths and the row height, and stores the lists, sizes and margins in its
 * TornevioCellQuickDraw. Draw only paints from those stored values, so any content change must go
 * through UpdateContent, which ends by invalidating the view. A tap calls the supplied action with
 * "CLICK".
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System.Collections.Generic;
using Size = System.Drawing.Size;

using System;





using System.Reflection;
using System.IO;

using PlatformView = System.Object;


namespace Common;

public class TornevioCellQuick : GraphicsView
{

    /// <summary>
    /// Same string as ClassId, set once in the constructor.
    /// </summary>
    public string Key;
    /// <summary>
    /// When true and neither rightimage nor nextimage is given, UpdateContent shows next.png at the
    /// right edge.
    /// </summary>
    private bool Next;
    /// <summary>
    /// Callback that receives "CLICK", the tapped sender and an empty string.
    /// </summary>
    public Action<string, object, string> MainAction;
    /// <summary>
    /// Holds the caller's dictionary itself, not a copy, so Check writes its flag into the caller's
    /// data.
    /// </summary>
    public Dictionary<string, object> Content;

    public TornevioCellQuick(string key, Dictionary<string, object> field, bool next = false, Action<string, object, string> act = null)
    {
		ClassId = key;
		Key = key;
        Next = next;
        MainAction = act;
        // The drawable and its three lists must exist before UpdateContent runs, because it casts
        // Drawable and clears the lists.
        TornevioCellQuickDraw m1 = new TornevioCellQuickDraw();
        m1.llist = new List<SCellObject>();
        m1.rlist = new List<SCellObject>();
        m1.slist = new List<SCellObject>();
        Drawable = m1;
		
		UpdateContent(field);

        // The recognizer invokes the act captured here, so assigning MainAction later does not
        // change what a tap calls.
        if (act != null)
        {
            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (o, e) =>
            {
                act.Invoke("CLICK", o, "");
            };
            this.GestureRecognizers.Add(tapGestureRecognizer);
        };

	}

    /// <summary>
    /// st is a hex color string that Draw parses with Color.FromArgb; the layout is kept, and a
    /// later UpdateContent replaces the color with backgroundcolor or the default.
    /// </summary>
    public void SetBackground(string st)
    {
        ((TornevioCellQuickDraw)this.Drawable).backColor = st;
        Invalidate();
    }

    /// <summary>
    /// Rebuilds the whole layout: clears the three lists, measures every text against the current
    /// Tools.Width and sets HeightRequest to fit the taller of the left block and the right column.
    /// </summary>
    public void UpdateContent(Dictionary<string, object> field)
    {

        Content = field;

        var gWidth = Tools.Width;

        this.WidthRequest = gWidth;

        TornevioCellQuickDraw drawable = (TornevioCellQuickDraw)this.Drawable;

        drawable.llist.Clear();
        drawable.rlist.Clear();
        drawable.slist.Clear();

        drawable.gWidth = gWidth;
        drawable.backColor = Utils.DicValueString(field, "backgroundcolor", "");
		if(drawable.backColor == "") drawable.backColor = Tools.ColorRenlevexBackground;

        double leftMargin = Utils.ToDouble(Utils.DicValueString(field, "leftmargin", ""));
        double rightMargin = Utils.ToDouble(Utils.DicValueString(field, "rightmargin", ""));

        // A margin that parses as 0 falls back to 5, so an explicit zero margin cannot be
        // requested.
        if (leftMargin == 0) leftMargin = 5;
        if (rightMargin == 0) rightMargin = 5;
            
        string defaultTextColor = Tools.ColorRenlevexText;
        double textWidth = gWidth - rightMargin - leftMargin;
        Size rSize = new Size(0, 0);
        Size rSizeOld = new Size(0, 0);
        Size rSizeOldOptimal = new Size(0, 0);

        drawable.leftimage = Utils.DicValueString(field, "image", "");
        drawable.rightimage = Utils.DicValueString(field, "rightimage", "");

        var n = Utils.DicValueString(field, "nextimage", "");
        if (n != "") drawable.rightimage = n;

        if ((drawable.rightimage == "") && Next) drawable.rightimage = "next.png";

        // Each icon reserves 30 of horizontal space for its 25-wide image. Example: width 400,
        // margins 5 and 5 and both icons give 400 - 10 - 60 = 330.
        if (drawable.leftimage != "") textWidth -= 30;
        if (drawable.rightimage != "") textWidth -= 30;

        // Right column: field "right", then "rightdetail". Each can carry style, texttype, color
        // and align keys built from its name, and blank texts are skipped.
        for (int i = 1; i <= 2; i++)
        {
            string fld = "";
            if (i == 1) fld = "right";
            if (i == 2) fld = "rightdetail";

            string s = Utils.DicValueString(field, fld, "").Trim();
            if (s != "")
            {

                SCellObject o = new SCellObject();
                o.Key = "";
                o.Text = s;
                o.FontStyle = Utils.DicValueString(field, fld+"style", "");
                o.TextType = Utils.DicValueString(field, fld + "texttype", "");
                o.FontSize = Tools.FontSizeFromStyle(o.FontStyle);
                o.Color = Utils.DicValueString(field, fld + "color", "");
				o.Align = Utils.DicValueString(field, fld + "align", "");
				if(o.Align == "") o.Align = "end";
                if (o.Color == "") o.Color = defaultTextColor;

                // Each right text is measured twice, once capped at half the text width and once
                // at the full width as its natural size.
                o.Size = PlatformApp.StringSize(o.Text, o.FontStyle, o.FontSize, (textWidth/2));
                if (Tools.isWindows) o.Size.Width += 10;

                o.SizeOptimal = PlatformApp.StringSize(o.Text, o.FontStyle, o.FontSize, textWidth);
                if (Tools.isAndroid) o.Size.Width += 5;

                // rSizeOld keeps the widest half-width size and the summed height; rSizeOldOptimal
                // does the same for the full-width sizes.
                if (rSizeOld.Width < o.Size.Width) rSizeOld.Width = o.Size.Width;
                if (rSizeOldOptimal.Width < o.SizeOptimal.Width) rSizeOldOptimal.Width = o.SizeOptimal.Width;

                rSizeOld.Height += o.Size.Height;
                rSizeOldOptimal.Height += o.SizeOptimal.Height;

                drawable.rlist.Add(o);
            }
        };

        // If even the unconstrained right texts fit in half the width, their natural sizes replace
        // the capped ones. Example: text width 300 and widest natural right text 120; since 120 <
        // 150, the column uses 120 and the natural heights.
        if (rSizeOldOptimal.Width < (textWidth / 2))
        {
            rSizeOld.Width = rSizeOldOptimal.Width;
            rSizeOld.Height = rSizeOldOptimal.Height;
            foreach (SCellObject o in drawable.rlist)
            {
                o.Size = new Size(o.SizeOptimal.Width, o.SizeOptimal.Height);
            };
        };


        // Left column: caption, detail, then detail2 to detail4, stacked top to bottom in this
        // order.
        for (int i = 0; i <= 4; i++)
        {
            string fld = "";
            if (i == 0) fld = "caption";
            if (i == 1) fld = "detail";
            if (i > 1) fld = "detail" + i.ToString();

            string s = Utils.DicValueString(field, fld,"").Trim();
            if (s != "")
            {

                SCellObject o = new SCellObject();
                o.Key = "";
                o.Text = s;
                o.FontStyle = Utils.DicValueString(field, fld + "style", "");
                o.TextType = Utils.DicValueString(field, fld + "texttype", "");
                o.FontSize = Tools.FontSizeFromStyle(o.FontStyle);
                o.Color = Utils.DicValueString(field, fld + "color", "");
				o.Align = Utils.DicValueString(field, fld + "align", "");
				if(o.Align == "") o.Align = "end";
                if (o.Color == "") o.Color = defaultTextColor;

                // Left texts wrap within whatever width the right column leaves, so the right
                // column has to be final before this loop.
                o.Size = PlatformApp.StringSize(o.Text, o.FontStyle, o.FontSize, textWidth - rSizeOld.Width);

                if (Tools.isWindows) o.Size.Width += 10;
                if (Tools.isAndroid) o.Size.Width += 5;

                if (rSize.Width < o.Size.Width) rSize.Width = o.Size.Width;
                rSize.Height += o.Size.Height;

                drawable.llist.Add(o);

            }
        };

        double sSizeHeight = 0;

        // subdetails must hold a List<Dictionary<string, object>> of rows with key and value
        // entries; rows with an empty value are dropped.
        if (field.ContainsKey("subdetails") && field["subdetails"] != null)
        {

            List<Dictionary<string,object>> l = (List<Dictionary<string, object>>)field["subdetails"];

            // Font size defaults to Tools.lFontSmall2 unless subdetailfontsize is given.
            double impFontSize = Tools.lFontSmall2;

            if(Utils.DicValueString(field, "subdetailfontsize", "") != "")
                impFontSize = Utils.ToDouble(Utils.DicValueString(field, "subdetailfontsize", ""));

            double leftWidth = 0;
            double textsWidth = textWidth - rSizeOld.Width;

            foreach (Dictionary<string,object> d in l)
            {
                string v = Utils.DicValueString(d, "value", "");

                if (v != "")
                {

                    SCellObject o = new SCellObject();
                    o.Key = Utils.DicValueString(d, "key", "");
                    o.Text = v;
                    o.FontStyle = "";
                    o.FontSize = impFontSize; 
                    o.KeyColor = "AAAAAA";
                    o.Color = "888888";

                    Size strSize = PlatformApp.StringSize(o.Key, "", impFontSize, textsWidth);
                    if (strSize.Width > leftWidth) leftWidth = strSize.Width;

                    drawable.slist.Add(o);

                }
            };

            // The key column is the widest key plus 5, capped at half the space beside the right
            // column, so long keys wrap instead of crowding out the values.
            leftWidth += 5;
            if (leftWidth > (textsWidth / 2)) leftWidth = textsWidth / 2;

            foreach (SCellObject o in drawable.slist)
            {
                
                o.KeySize = PlatformApp.StringSize(o.Key, "", impFontSize, leftWidth);
                // Every key cell gets the same width so the values line up in one column; the
                // measured key height is kept.
                o.KeySize.Width =(int)leftWidth;

                o.Size = PlatformApp.StringSize(o.Text, "", impFontSize, textsWidth - leftWidth-5);

                // A subdetail row is as tall as the taller of its wrapped key and its value.
                int hh = Math.Max(o.KeySize.Height, o.Size.Height);

                sSizeHeight += (hh);

            };
        };

        // Height is the taller of the left block (texts plus subdetails) and the right column,
        // plus 10 of padding; with any icon it is at least 35 so the 25-pixel image fits.
        HeightRequest = Math.Max(rSize.Height + sSizeHeight, rSizeOld.Height) + 10;

        if ((drawable.leftimage != "")||(drawable.rightimage != ""))
        {
            if(HeightRequest < 35) HeightRequest = 35;
        };

        if (drawable.leftimage != "")
        {
            // Icons are 25 by 25, inset by the margin and centred vertically; a height of 45 gives
            // y = 10.
            drawable.leftImageRect = new Microsoft.Maui.Graphics.Rect(leftMargin, (HeightRequest-25)/2, 25, 25);
        };


        if (drawable.rightimage != "")
        {
            drawable.rightImageRect = new Microsoft.Maui.Graphics.Rect(gWidth - rightMargin - 25, (HeightRequest - 25) / 2, 25, 25);
            
        };

        drawable.lSize = new Size(rSize.Width, rSize.Height);
        drawable.rSize = new Size(rSizeOld.Width, rSizeOld.Height);
        // The width stored here is the left text width; Draw reads only the height.
        drawable.sSize = new Size(rSize.Width, (int)sSizeHeight);
        drawable.gHeight = HeightRequest;
        drawable.leftMargin = leftMargin;
        drawable.rightMargin = rightMargin;

        Invalidate();
    }

    /// <summary>
    /// Stores the flag under "checked" in the shared dictionary and rebuilds the layout from it.
    /// </summary>
    public void Check(bool check)
    {
        Content["checked"] = check;
        UpdateContent(Content);
    }

}

/// <summary>
/// Painter for TornevioCellQuick. UpdateContent fills all of its fields, and Draw reads them
/// without measuring again.
/// </summary>
class TornevioCellQuickDraw : IDrawable

{

    public List<SCellObject> llist;
    public List<SCellObject> rlist;
    public List<SCellObject> slist;

    public string backColor;

    public string leftimage;
    public string rightimage;

    public Rect leftImageRect;
    public Rect rightImageRect;
    
    public Size lSize;
    public Size rSize;
    public Size sSize;

    public double gHeight;
    public double gWidth;
    public double leftMargin;
    public double rightMargin;


    public void Draw(ICanvas canvas, RectF dirtyRect)
    {

        Color backgroundColor = Color.FromArgb(backColor);
        canvas.FillColor = backgroundColor;
        canvas.FillRectangle(dirtyRect);

        // Despite the names, y is the horizontal start of the left column and x is the total inset
        // from the right edge.
        double y = leftMargin;
        double x = rightMargin;

        if(leftimage != "")
        {
            IImage img = imageFromResource(leftimage);
            if(img != null)
            {
                Rect r = new Microsoft.Maui.Graphics.Rect(leftMargin, (gHeight - 25) / 2, 25, 25);
                IImage gImage = null;
                gImage = img.Resize((float)r.Width, (float)r.Height, ResizeMode.Stretch, false);
                canvas.DrawImage(gImage, (float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);
            };

            // Left texts start at the icon rect's right edge (margin plus 25), with no extra gap.
            y = leftImageRect.Right;
        };

        if (rightimage != "")
        {
            IImage img = imageFromResource(rightimage);
            if (img != null)
            {
                Rect r = new Microsoft.Maui.Graphics.Rect(gWidth - x - 25, (gHeight - 25) / 2, 25, 25);
                IImage gImage = null;
                gImage = img.Resize((float)r.Width, (float)r.Height, ResizeMode.Stretch, false);
                canvas.DrawImage(gImage, (float)r.X, (float)r.Y, (float)r.Width, (float)r.Height);
            };

            // Right texts shift left by the icon width.
            x += rightImageRect.Width;
        };

        // Left texts and subdetails form one block centred vertically; the subdetail rows continue
        // from where the last left text ends.
        double top = (gHeight - lSize.Height - sSize.Height) / 2;

        foreach (SCellObject o in llist)
        {

            canvas.FontColor = Color.FromArgb(o.Color);
            canvas.FontSize = (float)o.FontSize;
            canvas.Font = Microsoft.Maui.Graphics.Font.Default;
            canvas.DrawString(o.Text, (float)y, (float)top, o.Size.Width + 5, o.Size.Height, Microsoft.Maui.Graphics.HorizontalAlignment.Left, Microsoft.Maui.Graphics.VerticalAlignment.Top, TextFlow.OverflowBounds);

            top += o.Size.Height;
        };

        foreach (SCellObject o in slist)
        {

            canvas.FontColor = Color.FromArgb(o.KeyColor);
            canvas.FontSize = (float)o.FontSize;
            canvas.Font = Microsoft.Maui.Graphics.Font.Default;
            canvas.DrawString(o.Key, (float)y, (float)top, o.KeySize.Width + 5, o.KeySize.Height, Microsoft.Maui.Graphics.HorizontalAlignment.Left, Microsoft.Maui.Graphics.VerticalAlignment.Top, TextFlow.OverflowBounds);

            canvas.FontColor = Color.FromArgb(o.Color);
            canvas.FontSize = (float)o.FontSize;
            canvas.Font = Microsoft.Maui.Graphics.Font.Default;
            // The value starts after the fixed key column plus 5, matching the width reserved in
            // UpdateContent.
            canvas.DrawString(o.Text, (float)(y+o.KeySize.Width+5), (float)top, o.Size.Width + 5, o.Size.Height, Microsoft.Maui.Graphics.HorizontalAlignment.Left, Microsoft.Maui.Graphics.VerticalAlignment.Top, TextFlow.OverflowBounds);
            
            top += Math.Max(o.Size.Height, o.KeySize.Height) ;
        };

        // The right column is centred on its own, independent of the left block, and all its texts
        // share one left edge.
        top = (gHeight - rSize.Height) / 2;

        foreach (SCellObject o in rlist)
        {

            canvas.FontColor = Color.FromArgb(o.Color);
            canvas.FontSize = (float)o.FontSize;
            canvas.Font = Microsoft.Maui.Graphics.Font.Default;
            canvas.DrawString(o.Text, (float)(gWidth - rSize.Width - x), (float)top, o.Size.Width + 5, o.Size.Height, Microsoft.Maui.Graphics.HorizontalAlignment.Left, Microsoft.Maui.Graphics.VerticalAlignment.Top, TextFlow.OverflowBounds);

            top += o.Size.Height;
        };

        top = (gHeight - lSize.Height - sSize.Height) / 2;

    }

    /// <summary>
    /// Loads the embedded resource named by the app name plus ".Resources.Images." plus img from
    /// this assembly. It returns null when the stream is missing or empty; Draw then skips the icon
    /// but the space stays reserved. It is loaded again on every Draw.
    /// </summary>
    private IImage imageFromResource(string img)
    {
        IImage image = null;

            var assembly = this.GetType().GetTypeInfo().Assembly;

            var names = assembly.GetManifestResourceNames();

            string resourceId = AppInfo.Current.Name+".Resources.Images." + img;

            using (Stream stream = assembly.GetManifestResourceStream(resourceId))
            {
                if (stream == null || stream.Length == 0) return null;

                image = PlatformImage.FromStream(stream);
            }

        return image;
    }

}
