/*
 * Builds one list row as an absolute layout from a dictionary of string keys. The row can hold a
 * left picture or check mark, stacked caption and detail texts, a key/value table, a status pill
 * and a rating. On the right it can hold a column of texts or a control, plus a button, arrow or
 * warning badge. UpdateContent measures each text with PlatformApp.StringSize, derives widths and
 * one shared content height, then places every child with explicit bounds, clearing and rebuilding
 * all children on each call. User actions go out through MainAction as an event name, the cell
 * itself and an optional string.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Common
{
  /// <summary>
  /// Every child is positioned with AbsoluteLayout.SetLayoutBounds in absolute units derived from
  /// Tools.Width, so the row assumes it spans the screen width minus its right margin.
  /// </summary>
  public class TornevioCell : AbsoluteLayout
  {
    /// <summary>
    /// Also copied into ClassId on each rebuild, so the row can be found by this value among its
    /// parent's children.
    /// </summary>
    public string Key;
    /// <summary>
    /// When true, UpdateContent reserves 25 units on the right and draws a tappable arrow that
    /// raises the same "CLICK" event as the whole row.
    /// </summary>
    bool Next;
    /// <summary>
    /// A private copy of the last dictionary passed to UpdateContent. Check edits it and redraws
    /// from it.
    /// </summary>
    public Dictionary<string, object> Content;
    /// <summary>
    /// Receives the event name ("CLICK", "COUNT", "OTHER", "RIGHTBUTTON", "RIGHTCOUNTER", "SWITCH",
    /// "CHECK", "WARNING"), this cell, and an extra string such as the new counter value, switch
    /// state or "DETAIL". Most handlers use ?.Invoke, so a null action just drops the event.
    /// </summary>
    public Action<string, object, string> MainAction;

    /// <summary>
    /// Draws text with inline &lt;b&gt;, &lt;/b&gt;, &lt;color=X&gt; and &lt;/color&gt; tags as a
    /// row of separate labels starting at r's top-left. Each run of plain text becomes one label in
    /// the current style, and runs are laid out left to right on the same top without wrapping.
    /// Example: "Sum: &lt;b&gt;10&lt;/b&gt;" gives "Sum: " in o's style, then "10" in Bold.
    /// </summary>
    void DrawMhtml(RCellObject o, Rectangle r)
    {
      double left = r.Left;
      double top = r.Top;
      List<RCellObject> list=new List<RCellObject>();
      string dt = "";
      string t = "";
      bool b = false;
      string fs = "";
      string cl = "";
      // Extra horizontal gap added after each run: 5 units, or none on iOS. The label box also
      // gets 5 more units of width so the measured text is not clipped.
      int w = 5;
      if (Tools.isIOS)
        w = 0;
      // Text inside the angle brackets is collected in t and never drawn. Text after a '<' with no
      // closing '>' stays in t and is not drawn either.
      string s = o.Text;
      for (int i=0;i<s.Length;i++)
      {
        char c = s[i];
        if (c == '<')
        {
          // A '<' closes the pending text run, so the run is emitted with the style in force
          // before the tag is read.
          if (dt != "")
          {
            RCellObject o2 = new RCellObject();
            o2.Text = dt;
            o2.Color = cl;
            // An empty tag colour or style falls back to the style of the whole text object.
            if (o2.Color == "")
              o2.Color = o.Color;
            o2.FontStyle = fs;
            if (o2.FontStyle == "")
              o2.FontStyle = o.FontStyle;
            o2.FontSize = o.FontSize;
            o2.TextType = "";
            o2.Align = "";
            // r.Width is only the wrap limit for measuring. The run's box takes its measured size,
            // and left advances by that width plus the gap.
            Size a = PlatformApp.StringSize(o2.Text, o2.FontStyle, o2.FontSize, r.Width);
            o2.Rect = new Rectangle(left, top, a.Width+w+5, a.Height);
            left += a.Width + w;
            list.Add(o2);
          }
          dt = "";
          b = true;
        }
        else if (c == '>')
        {
          // Tag names are compared case-insensitively. Any other tag is read and then ignored.
          if (t.ToLower() == "b")
            fs = "Bold";
          if (t.ToLower() == "/b")
            fs = "";
          // "color=" takes the rest of the tag as the colour string, e.g. "<color=FF0000>" sets cl
          // to "FF0000".
          if (t.Length>5 && t.Substring(0,6).ToLower()=="color=")
            cl = t.Substring(6);
          if (t.ToLower() == "/b")
            fs = "";
          if (t.ToLower() == "/color")
            cl = "";
          b = false;
          t = "";
        }
        else if (b)
          t += c.ToString();
        else
          dt = dt + c.ToString();
      }
      // Emits the text after the last tag. left does not need to advance because nothing follows.
      if (dt != "")
      {
        RCellObject o2 = new RCellObject();
        o2.Text = dt;
        o2.Color = cl;
        if (o2.Color == "")
          o2.Color = o.Color;
        o2.FontStyle = fs;
        if (o2.FontStyle == "")
          o2.FontStyle = o.FontStyle;
        o2.FontSize = o.FontSize;
        o2.TextType = "";
        o2.Align = "";
        Size a = PlatformApp.StringSize(o2.Text, o2.FontStyle, o2.FontSize, r.Width);
        o2.Rect = new Rectangle(left, top, a.Width + w +5, a.Height);
        list.Add(o2);
      }
      // Labels are added only after parsing ends, so a string with no text outside tags adds
      // nothing.
      foreach (RCellObject oo in list)
      {
        LPLabel l2 = Tools.ExLabelFromObject(oo);
        AbsoluteLayout.SetLayoutBounds(l2, oo.Rect);
        Children.Add(l2);
      }
    }

    /// <summary>
    /// Keeps the key, arrow flag and action before drawing, because UpdateContent reads Next and
    /// wires MainAction into the tap handlers it creates.
    /// </summary>
    public TornevioCell(string key, Dictionary<string, object> field, bool next = false,Action<string,object,string> act=null)
    {
      Key = key;
      Next = next;
      MainAction = act;
      Content = new Dictionary<string, object>(field);
      UpdateContent(field);
    }

    /// <summary>
    /// Writes the new state into Content and rebuilds the whole row. For radio rows the "radio" key
    /// is updated too, because UpdateContent copies "radio" over "checked" when "radio" is present.
    /// </summary>
    public void Check(bool value)
    {
      Content["checked"] = value;
      if (Tools.DicValueString(Content, "radio") != "")
        Content["radio"] = value;
      UpdateContent(Content);
    }

    /// <summary>
    /// Rebuilds the row from field in one pass. It measures left and right texts, computes the
    /// content height, places the background, pictures and texts, and adds the tap overlay. Buttons
    /// and controls come last so they sit above the overlay. The writes below into field go to the
    /// passed dictionary, not to the Content copy taken first.
    /// </summary>
    public void UpdateContent(Dictionary<string,object> field)
    {
      Content = new Dictionary<string, object>(field);
      // Clearing first makes repeated calls replace the row rather than stack a second copy on
      // top.
      Children.Clear();
      // list collects the left-hand texts (caption and details), and list2 collects the right-hand
      // column texts.
      List<RCellObject> list = new List<RCellObject>();
      List<RCellObject> list2 = new List<RCellObject>();
      string sWithCheck = "check";
      // A non-empty "radio" drives the same left check image as "checked", but with "radio_on/off"
      // image names instead of "check_on/off".
      if (Tools.DicValueString(field, "radio") != "")
      {
        field["checked"] = field["radio"];
        sWithCheck = "radio";
      }

      // Normalises the text keys to strings so later lookups and measuring see trimmed,
      // non-missing values.
      field["caption"] = Tools.DicValueString(field,"caption").Trim();
      field["detail"] = Tools.DicValueString(field, "detail").Trim();
      for (int i = 2; i < 9; i++)
        field["detail" + i.ToString()] = Tools.DicValueString(field, "detail" + i.ToString()).ToString();

      double leftMargin = Tools.ToDouble(Tools.DicValueString(field, "leftmargin"));
      double rightMargin = Tools.ToDouble(Tools.DicValueString(field, "rightmargin"));
      double topMargin = Tools.ToDouble(Tools.DicValueString(field, "topmargin"));
      double bottomMargin = Tools.ToDouble(Tools.DicValueString(field, "bottommargin"));
      string sPath = "";
      // Prefix for the check and radio images. "specialscheme" overrides the app-wide colour
      // scheme, giving scheme + "renlevex_check_on.png" and similar names.
      if (Tools.DicValueString(field,"specialscheme") != "")
        sPath = Tools.DicValueString(field, "specialscheme")+"renlevex_";
      else
        sPath = Tools.ColorRenlevexScheme + "renlevex_";
      string sPathColor = sPath;
      // cellInnerMargin is the horizontal inset of content from the margins. padding is the
      // vertical inset above and below the content block, 5 by default.
      double cellInnerMargin = 10;
      double padding = 5;
      // Rows with a switch, a fixed height or an explicit border drop the default vertical
      // padding. The "border" value replaces it outright.
      if (Tools.DicValueString(field, "switch") != "")
        padding = 0;
      if (Tools.ToInt(Tools.DicValueString(field, "height")) > 0)
        padding = 0;

      if (Tools.DicValueString(field, "border") != "")
        padding = Tools.ToDouble(Tools.DicValueString(field, "border"));

      // A "chat1" row becomes a rounded bubble in that colour, pushed 40 units in from the right.
      // "chat2" does the same from the left, so the two sides alternate like a conversation.
      if (Tools.DicValueString(field, "chat1") != "")
      {
        field["fon"] = Tools.DicValueString(field, "chat1");
        rightMargin = rightMargin + 40;
        leftMargin = cellInnerMargin;
        topMargin = cellInnerMargin;
        bottomMargin = cellInnerMargin;
        field["fonradius"] = 10;
      }
      if (Tools.DicValueString(field, "chat2") != "")
      {
        field["fon"] = Tools.DicValueString(field, "chat2");
        leftMargin = leftMargin + 40;
        rightMargin = cellInnerMargin;
        topMargin = cellInnerMargin;
        bottomMargin = cellInnerMargin;
        field["fonradius"] = 10;
      }

      // Any background bubble widens the inner margin and the padding by 10 each, so content keeps
      // clear of the rounded edge.
      if (Tools.DicValueString(field, "fon") != "")
      {
        cellInnerMargin = cellInnerMargin + 10;
        padding = padding + 10;
      }

      double imH = 0;
      double radioH = 0; double radioSize = 0;

      // Width available for content between margins and insets. Example: Width 375, no margins,
      // inner margin 10 gives 375 - 0 - 0 - 20 = 355.
      double mainWidth = Tools.Width - leftMargin - rightMargin - cellInnerMargin*2;
      double radioW = 0;
      double detailH = 0;double detailL=0;
      double detailW = 0;
      double detailOW = 0;double detailBW = 0;
      double detailLeftW = 0;
      double captionDetailH = 0;
      double downH = 0;
      double statusH = 0;
      // A non-empty "imagesize" also makes an "http" picture tappable to open it enlarged, as set
      // up near the end of this method.
      bool imageZoom = Tools.DicValueString(field, "imagesize") != "";
      double detailLeftY = 0;
      // "rightbuttonsmall" is shorthand for a right button image with size 35. An explicit
      // "rightbutton" image wins over it.
      if (Tools.DicValueString(field, "rightbuttonsmall") != "")
      {
        if (Tools.DicValueString(field, "rightbutton") == "")
        field["rightbutton"] = Tools.DicValueString(field, "rightbuttonsmall");
        field["rightbuttonsize"] = 35;
      }

      // The rating takes a 15-unit row, inserted below the first left text.
      if (Tools.DicValueString(field, "rating") != "")
        detailLeftW = 15;
      if (Tools.DicValueString(field, "downimage") != "")
        downH = 20;


       // radioH is the side length of the square picture at the left: 30 when any image, tint
       // icon, check state or initial letter is present.
       if (Tools.DicValueString(field, "image") != "" || Tools.DicValueString(field, "iconcolor") != "" ||
                  Tools.DicValueString(field, "checked") != "" || Tools.DicValueString(field, "firstletter") != "")
        radioH = 30;
      // Fractional sizes are taken from mainWidth, e.g. "1/3" of 355 is about 118.3.
      if (Tools.DicValueString(field, "imagesize") == "1/3")
        radioH = mainWidth / 3;
      if (Tools.DicValueString(field, "imagesize") == "1/4")
        radioH = mainWidth / 4;
      if (Tools.DicValueString(field, "imagesize") == "1/6")
        radioH = mainWidth / 6;
      // Other "imagesize" values are read as a percentage of screen width or as absolute units.
      // Example: "20%" with Width 375 gives 20 / 100 * 375 = 75.
      if (Tools.DicValueString(field, "imagesize")!="" && Tools.DicValueString(field, "imagesize") != "1/3" && Tools.DicValueString(field, "imagesize") != "1/4" && Tools.DicValueString(field, "imagesize") != "1/6")
      {
        if (Tools.DicValueString(field, "imagesize").Contains("%"))
          radioH = Tools.ToDouble(Tools.DicValueString(field, "imagesize").Replace("%","")) /100 * Tools.Width; 
        else
          radioH = Tools.ToDouble(Tools.DicValueString(field, "imagesize")); 
      }

      // The main image is a square above the texts. Its side is mainWidth by default, or the given
      // fraction of it.
      if (Tools.DicValueString(field, "mainimage") != "")
        imH = mainWidth;
      if (Tools.DicValueString(field, "mainimagesize")=="1/2")
        imH = mainWidth/2;
      if (Tools.DicValueString(field, "mainimagesize") == "1/3")
        imH = mainWidth / 3;
      if (Tools.DicValueString(field, "mainimagesize") == "1/4")
        imH = mainWidth / 4;
      if (Tools.DicValueString(field, "mainimagesize") == "1/6")
        imH = mainWidth / 6;

      // radioW is the square reserved at the far right for the arrow.
      if (Next || Tools.DicValueString(field, "rightimage") != "" || Tools.DicValueString(field, "nextimage") != "")
        radioW = 25;
      // radioSize is the square for the right button, 40 unless "rightbuttonsize" is set. A
      // warning badge reserves 35 in the same slot.
      if (Tools.DicValueString(field, "rightbutton") != "")
      {
        radioSize = 40;
        if (Tools.DicValueString(field, "rightbuttonsize") != "")
         radioSize = Tools.ToDouble(Tools.DicValueString(field, "rightbuttonsize"));
      }

      if (Tools.DicValueString(field, "warning") != "")
        radioSize = 35;
      // "rightpartmargin" acts as a minimum width for each right-column text.
      double addRightW = Tools.ToDouble(Tools.DicValueString(field, "rightpartmargin"));
      // Vertical room reserved below the texts for the detail button, taller on Android where the
      // button itself is 35 high.
      if (Tools.DicValueString(field, "detailbutton") != "")
        detailBW = 35;
      if (Tools.isAndroid && Tools.DicValueString(field, "detailbutton") != "")
           detailBW = detailBW + 10;

      if (Tools.DicValueString(field, "rightwidth") != "")
        detailW = Tools.DicValueInt(field, "rightwidth");
      // Builds the right column from up to four keys: "right", "rightdetail", "countlabel" and
      // "countbutton". Each takes its own style, text type, colour and alignment keys, found by
      // suffixing the base key.
      for (int m = 1; m <= 4; m++)
      {
        string s = "";
        string defColor = "";
        if (m == 1)
        {
          s = "right";
          defColor = Tools.ColorRight;
        }
        if (m == 2)
        {
          s = "rightdetail";
          defColor = Tools.ColorRenlevexGrayText;
        }
        if (m == 3)
          s = "countlabel";
        if (m == 4)
          s = "countbutton";
        if (Tools.DicValueString(field, s) != "")
        {
          RCellObject o = new RCellObject();
          o.Key = s;
          o.Text = Tools.DicValueString(field,s);
          // Both count entries get a fixed unit suffix appended to the number.
          if (s == "countlabel" || s == "countbutton")
          o.Text = o.Text+" шт.";
          o.FontStyle = Tools.DicValueString(field, s + "style");
          o.TextType = Tools.DicValueString(field, s + "texttype");
          o.FontSize = Tools.FontSizeFromStyle(Tools.DicValueString(field, s + "style"));
          o.Color = Tools.DicValueString(field, s + "color");
          o.Align = Tools.DicValueString(field, s + "align");
          if (o.Align == "")
            o.Align = "end";
          if (o.Color == "")
            o.Color = defColor;
          // Right texts are measured with at most half the content width as the wrap limit.
          o.Size = PlatformApp.StringSize(o.Text, o.FontStyle, o.FontSize, mainWidth / 2);
          o.SizeOptimal = PlatformApp.StringSize(o.Text, o.FontStyle, o.FontSize, mainWidth);
          // Platform-specific growth makes room for native button chrome and label padding, so the
          // count button ends up 35 high on Android and 25 high on iOS.
          if (Tools.isAndroid)
          {
            if (s == "countbutton")
            {
              o.Size.Height = 35;
              o.Size.Width = o.Size.Width + 30;
            }
            else
              o.Size.Width = o.Size.Width + 5;
          }
          if (s == "countbutton" && Tools.isIOS)
          {
            o.Size.Height = 25;
            o.Size.Width = o.Size.Width + 30;
          }
          // The column width detailW becomes the widest right entry, after applying the minimum.
          // Heights are summed into captionDetailH for vertical centring.
          if (addRightW > o.Size.Width)
            o.Size.Width = addRightW;
          if (detailW < o.Size.Width)
            detailW = o.Size.Width;

          captionDetailH = captionDetailH + o.Size.Height;
          list2.Add(o);
        }
      }

      // Fixed size of the switch control drawn on the right.
      Size sz = new Size(50,35 );

      // A big right button or counter replaces the column: 40 high, and mainWidth / 2.5 - 10 wide.
      // For a big button the width is the measured label width + 40 instead.
      if (Tools.DicValueString(field, "rightbuttonbig") != "" || Tools.DicValueString(field, "rightcounter") != "")
      {
        detailW = mainWidth / 2.5 - 10;
        if (Tools.DicValueString(field, "rightbuttonbig") != "")
        {
          Size sz1 = PlatformApp.StringSize(Tools.DicValueString(field, "rightbuttonbig"), "", Tools.lFontSmall, 1000);
          detailW = sz1.Width + 40;
        }
        captionDetailH = 40;
      }
      if (Tools.DicValueString(field, "switch") != "")
      {
        detailW = sz.Width;
        captionDetailH = sz.Height;
      }

      // Width left for the left-hand texts after the right column, picture, arrow, button and
      // inner margin, minus a 5-unit gap for each part present. Example: mainWidth 355, detailW
      // 60, radioH 30, radioW 25, no button gives 355 - 60 - 30 - 25 - 10 = 230, then minus 15 =
      // 215.
      double detailFull = mainWidth - detailW - radioH - radioW - radioSize - cellInnerMargin;
      if (radioH > 0)
        detailFull = detailFull - 5;
      if (radioW > 0)
        detailFull = detailFull - 5;
      if (radioSize > 0)
        detailFull = detailFull - 5;
      if (detailW > 0)
        detailFull = detailFull - 5;


      // Left texts in order: caption in the normal text colour, then "detail" and "detail2" to
      // "detail7" in gray. Each can take style, fontsize, texttype, color and align keys by
      // suffix.
      for (int m = 0; m <= 7; m++)
      {
        string defColor = Tools.ColorRenlevexText;
        if (m > 0)
          defColor = Tools.ColorRenlevexGrayText;
        string s = "caption";
        if (m == 1)
          s = "detail";
        if (m > 1)
          s = "detail" + m.ToString();
        if (Tools.DicValueString(field, s) != "")
        {
          RCellObject o = new RCellObject();
          o.Key = s;
          o.Text = Tools.DicValueString(field, s);
          o.FontStyle = Tools.DicValueString(field, s + "style");
          o.FontSize = Tools.FontSizeFromStyle(Tools.DicValueString(field, s + "style"));
          if (Tools.DicValueString(field,s+"fontsize")!="")
          o.FontSize = Tools.ToInt(Tools.DicValueString(field, s + "fontsize"));
          o.TextType = Tools.DicValueString(field, s + "texttype");
          o.Color = Tools.DicValueString(field, s + "color");
          o.Align = Tools.DicValueString(field, s + "align");
          if (o.Color == "")
            o.Color = defColor;

          string sz1 = o.Text;
          // Html and mhtml texts are measured after stripping tags, so tag characters do not
          // inflate the height.
          if (o.TextType.ToLower() == "html" || o.TextType.ToLower()=="mhtml")
            sz1 = Tools.TrimHtml(sz1);
          o.Size = PlatformApp.StringSize(sz1, o.FontStyle, o.FontSize, detailFull);
          // Every left label is forced to the full available width. detailH therefore becomes that
          // width and sets the length of strike lines. detailL accumulates the block height.
          o.Size.Width = detailFull;
          if (detailH < o.Size.Width)
            detailH = o.Size.Width;
          detailL = detailL + o.Size.Height;
          list.Add(o);
        }
      }
      if (detailLeftW > 0)
        detailL = detailL + detailLeftW;

      // "subdetails" must be a List of dictionaries, otherwise the cast throws
      // InvalidCastException. Rows with an empty "value" are skipped both here and when drawing.
      if (field.ContainsKey("subdetails") && field["subdetails"]!=null)
      {
        List<Dictionary<string, object>> a = (List<Dictionary<string, object>>)field["subdetails"];
        double fs = Tools.lFontSmall2;
        if (Tools.DicValueString(field, "subdetailfontsize") != "")
          fs = Tools.ToDouble(Tools.DicValueString(field, "subdetailfontsize"));

        // The key column is as wide as the widest key, capped at half of mainWidth. Each row is as
        // tall as its taller cell + 2, and the rows sum into detailOW.
        double maxk=0;
        double maxw = mainWidth;
        foreach (Dictionary<string, object> d in a)
        {
          if (Tools.DicValueString(d, "value") != "")
          {
            Size sz2=PlatformApp.StringSize(Tools.DicValueString(d, "key"), "", fs, maxw);
            if (sz2.Width > maxk)
              maxk = sz2.Width;
          }
         }
        if (maxk > mainWidth / 2)
          maxk = mainWidth / 2;

        foreach (Dictionary<string, object> d in a)
        { if (Tools.DicValueString(d, "value") != "")
          {
            Size szk = PlatformApp.StringSize(Tools.DicValueString(d, "key"), "", fs, maxk);
            Size szv = PlatformApp.StringSize(Tools.DicValueString(d, "value"), "", fs, maxw*2-maxk);
            if (szk.Height > szv.Height)
              detailOW = detailOW + szk.Height+2;
            else
              detailOW = detailOW + szv.Height+2;
          }
        }
      }
      // The status pill adds its text height + 4 to the block.
      if (Tools.DicValueString(field, "status") != "")
      {
        Size szstatus = PlatformApp.StringSize(Tools.DicValueString(field, "status"), "", Tools.lFontSmall, mainWidth);
        statusH = szstatus.Height + 4;
      }

      // Content height is the larger of the left and right text stacks, plus the table, main
      // image, down image, rating, status and detail button. It is then raised to at least the
      // picture size and the minimum cell height.
      double maxHeight = captionDetailH;
      if (maxHeight < detailL)
        maxHeight = detailL;

      maxHeight = maxHeight + detailOW + imH + downH + detailLeftW + statusH + detailBW;
      if (maxHeight < radioH)
        maxHeight = radioH;
      // Default minimum makes the padded row 40 high. Example: padding 5 gives 30. A "height" key
      // sets its own total instead.
      double maxCellHeight = 40 - padding * 2;
      if (Tools.DicValueString(field, "height") != "")
        maxCellHeight = Tools.ToDouble(Tools.DicValueString(field, "height")) - padding*2;
      if (maxHeight < maxCellHeight)
        maxHeight = maxCellHeight;

      // nextRect and rightRect are the arrow and right-button squares at the right edge, centred
      // vertically. When the arrow is present the button sits 5 units further left of it.
      double rightRadioW = 0;
      if (radioW > 0)
        rightRadioW = rightRadioW + 5;
      Rectangle nextRect = new Rectangle(Tools.Width - rightMargin-cellInnerMargin - radioW, topMargin + padding + (maxHeight - radioW) / 2, radioW, radioW);
      Rectangle rightRect = new Rectangle(Tools.Width-rightMargin-cellInnerMargin-radioW-radioSize-rightRadioW, topMargin+ padding + (maxHeight - radioSize) / 2, radioSize, radioSize);

      // Children are added in drawing order, so the background frame comes first and everything
      // later is drawn over it.
      ClassId = Key;
      BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
      if (Tools.DicValueString(field, "backgroundcolor") != "")
        BackgroundColor = Color.FromHex(Tools.DicValueString(field, "backgroundcolor")); 
      if (Tools.DicValueString(field, "fon") != "")
      {
        Frame f = new Frame();
        f.HasShadow = false;
        f.BackgroundColor = Color.FromHex(Tools.DicValueString(field, "fon"));
        if (Tools.DicValueString(field, "fonradius") != "")
          f.CornerRadius = (float)Tools.ToDouble(Tools.DicValueString(field, "fonradius"));
        // The bubble covers the content area plus the inner margins horizontally, and the content
        // height plus both paddings vertically.
        AbsoluteLayout.SetLayoutBounds(f, new Rectangle(leftMargin, topMargin, mainWidth+cellInnerMargin*2, maxHeight + padding*2));
        Children.Add(f);
      }
      double y = 0;
      if (imH > 0)
      {
        y = topMargin + cellInnerMargin;
        Image mi = new Image();
        if (Tools.DicValueString(field, "mainimage") != "")
           mi.Source = Tools.CorrectUrl(Tools.DicValueString(field, "mainimage"),true);
        AbsoluteLayout.SetLayoutBounds(mi, new Rectangle(leftMargin + cellInnerMargin + (mainWidth - imH) / 2, y, imH, imH));
        Children.Add(mi);
      }
      Rectangle picRect = new Rectangle(0, 0, 0, 0);
      // The picture is centred vertically by default and shifted down by the main image height.
      // "imagevalign" start/end pins it to the top or bottom of the padded block.
      if (radioH > 0)
      {
        y = topMargin + padding + (maxHeight - radioH) / 2 + imH;
        if (Tools.DicValueString(field, "imagevalign") == "start")
          y = topMargin + padding;
        if (Tools.DicValueString(field, "imagevalign") == "end")
          y = topMargin + padding+maxHeight-radioH;
        picRect = new Rectangle(leftMargin + cellInnerMargin, y, radioH, radioH);
        // An optional white rounded frame drawn behind the picture.
        if (Tools.DicValueString(field, "imageframe") != "")
        {
          Frame f = new Frame();
          f.HasShadow = false;
          f.BorderColor = Color.White;
          f.BackgroundColor = Color.White;
          f.CornerRadius = 5;
          AbsoluteLayout.SetLayoutBounds(f, picRect);
          Children.Add(f);
        } 
        // With a check state, the check image drawn later takes this slot instead of the letter or
        // picture.
        if (Tools.DicValueString(field, "checked") == "")
        {
          if (Tools.DicValueString(field, "firstletter") != "")
          {
            RLabel l = new RLabel();
            l.FontSize = Tools.FontSizeFromStyle("BigBold");
            l.FontAttributes = Tools.FontAttributesFromStyle("BigBold");
            l.Text = Tools.DicValueString(field, "firstletter");
            l.TextColor = Color.FromHex(Tools.DicValueString(field, "firstlettercolor"));
            l.HorizontalTextAlignment = TextAlignment.Center;
            l.VerticalTextAlignment = TextAlignment.Center;
            AbsoluteLayout.SetLayoutBounds(l, picRect);
            Children.Add(l);
          }else{
          Image i = new Image();
          if (Tools.DicValueString(field, "image") != "")
            i.Source = Tools.CorrectUrl(Tools.DicValueString(field, "image"),true);
          // A tint colour renders a generated 128x128 rounded icon via PlatformApp.IconToByte. The
          // picture is left without this source when no bytes come back.
          if (Tools.DicValueString(field, "iconcolor") != "")
          {
            Dictionary<string, object> mrk = new Dictionary<string, object>();
            mrk["width"] = "128";
            mrk["height"] = "128";
            mrk["color"] = Tools.DicValueString(field, "iconcolor");
            mrk["cash"] = "icolor_" + Tools.DicValueString(field, "iconcolor") + ".png";
            mrk["radius"] = 30;
            byte[] b = PlatformApp.IconToByte(1, mrk);
            if (b != null)
            i.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(b));
            i.Aspect = Aspect.Fill;
          }

          AbsoluteLayout.SetLayoutBounds(i, picRect);
          Children.Add(i);
          }
        }
      }

      // Left texts start right of the picture plus a 5-unit gap. The block is centred vertically
      // in maxHeight unless "leftvalign" says start or end.
      double x = leftMargin + cellInnerMargin + radioH;
      y = topMargin + padding + (maxHeight - detailL - detailOW - downH - statusH - detailBW) / 2 + imH;

      if (Tools.DicValueString(field, "leftvalign").ToLower() == "start")
        y = topMargin + padding + imH;
      if (Tools.DicValueString(field, "leftvalign").ToLower() == "end")
        y = topMargin + padding + imH + (maxHeight - detailL - detailOW - downH - statusH - detailBW);

      if (radioH > 0)
        x = x + 5;
      int d2 = 0;
      foreach (RCellObject o in list)
      {
        d2++;
        // Before the second label, records the rating row position and skips its height. With only
        // one text label this never runs, detailLeftY stays 0, and the rating is drawn at the top
        // of the cell.
        if (d2 == 2 && detailLeftW>0)
        {
          detailLeftY = y;
          y = y + detailLeftW;
        }
          
        if (o.TextType == "mhtml")
        {
          DrawMhtml(o, new Rectangle(x, y, o.Size.Width + 2, o.Size.Height + 2));
        }
        else
        {
          LPLabel l = Tools.ExLabelFromObject(o);
        AbsoluteLayout.SetLayoutBounds(l, new Rectangle(x, y, o.Size.Width + 2, o.Size.Height + 2));
        Children.Add(l);
        }
        // A style containing "strike" draws a 1-unit gray line across the middle of the label.
        if (o.FontStyle.ToLower().Contains("strike"))
        {
          AbsoluteLayout absoluteLayout = new AbsoluteLayout();
          absoluteLayout.BackgroundColor = Color.FromHex(Tools.ColorRenlevexGrayText);
          AbsoluteLayout.SetLayoutBounds(absoluteLayout, new Rectangle(x, y+o.Size.Height/2, detailH, 1));
          Children.Add(absoluteLayout);
        }
        y = y + o.Size.Height;
      }

      // Right column x keeps the inner margin and a 5-unit gap for each of the arrow and the
      // button.
      x = Tools.Width - rightMargin - radioW - radioSize - detailW - cellInnerMargin;
      if (radioW > 0)
        x = x - 5;
      if (radioSize > 0)
        x = x - 5;
      // "rightdot" is an image source placed 25 units left of the column, spanning the full padded
      // height.
      if (Tools.DicValueString(field,"rightdot")!="")
      {
        Image i = new Image();
        i.Source = Tools.DicValueString(field,"rightdot");
        AbsoluteLayout.SetLayoutBounds(i, new Rectangle(x-25, topMargin, 40, maxHeight+padding*2));
        Children.Add(i);

      }


      // The right column is centred by its own summed height, or pinned by "rightvalign".
      y = topMargin + padding + imH + (maxHeight - captionDetailH - downH - statusH - detailBW) / 2;
      if (Tools.DicValueString(field,"rightvalign").ToLower()=="start")
        y=topMargin+ padding + imH;
      if (Tools.DicValueString(field, "rightvalign").ToLower() == "end")
        y = topMargin + padding + imH + (maxHeight - captionDetailH) ;
      foreach(RCellObject o in list2)
      {
        // The rectangle is stored on each object because count buttons are skipped here and drawn
        // later at o.Rect, above the tap overlay.
        o.Rect = new Rectangle(x, y, detailW, o.Size.Height);

        if ( o.Key != "countbutton")
        {
          LPLabel l = Tools.ExLabelFromObject(o);
          AbsoluteLayout.SetLayoutBounds(l, o.Rect);
          Children.Add(l);
          if (o.FontStyle.ToLower().Contains("strike"))
          {
            AbsoluteLayout absoluteLayout = new AbsoluteLayout();
            absoluteLayout.BackgroundColor = Color.Gray;
            AbsoluteLayout.SetLayoutBounds(absoluteLayout, new Rectangle(x, y + o.Size.Height / 2, detailW, 1));
            Children.Add(absoluteLayout);
          }
        }
        y = y + o.Size.Height;
      }

      // The key/value table starts just below the left text block at its centred position. From
      // here x and y track the left column as the table, status and rating are stacked.
      y = topMargin + padding + imH + (maxHeight - detailL - detailOW - downH - statusH - detailBW) / 2;
      y = y + detailL;

      x = radioH + leftMargin+cellInnerMargin;
      if (radioH > 0)
        x= x + 5;

      if (field.ContainsKey("subdetails") && field["subdetails"] != null)
      {
        double detailKW = 0;
        double detailVW = mainWidth;

        List<Dictionary<string, object>> a = (List<Dictionary<string, object>>)field["subdetails"];
        double fs = Tools.lFontSmall2;
        if (Tools.DicValueString(field, "subdetailfontsize") != "")
          fs = Tools.ToDouble(Tools.DicValueString(field,"subdetailfontsize"));
        foreach (Dictionary<string, object> d in a)
        {
          if (Tools.DicValueString(d, "value") != "")
          {
            Size sz2 = PlatformApp.StringSize(Tools.DicValueString(d, "key"), "", fs, detailVW);
            if (sz2.Width > detailKW)
              detailKW = sz2.Width;
          }
        }
        if (detailKW > mainWidth / 2)
          detailKW = mainWidth / 2;

        // Keys go in a light column at x. Values start detailKW + 10 to the right, and each row
        // advances y by its taller cell + 2.
        foreach (Dictionary<string, object> d in a)
        {
          if (Tools.DicValueString(d, "value") != "")
          {
            Size szk = PlatformApp.StringSize(Tools.DicValueString(d, "key"), "", fs, detailKW);
            Size szv = PlatformApp.StringSize(Tools.DicValueString(d, "value").Trim(), "", fs, detailVW*2 - detailKW);
            LPLabel l = new LPLabel();
            l.FontSize = Tools.lFontSmall2;
            l.Text = Tools.DicValueString(d, "key");
            l.TextColor = Color.FromRgba(200, 200, 200, 255);
            if (Tools.DicValueString(field, "subdetailkeycolor") != "")
              l.TextColor = Color.FromHex(Tools.DicValueString(field, "subdetailkeycolor"));
            AbsoluteLayout.SetLayoutBounds(l, new Rectangle(x, y, szk.Width+5, szk.Height+2));
            Children.Add(l);


            l = new LPLabel();
            l.FontSize = Tools.lFontSmall2;
            l.Text = Tools.DicValueString(d, "value");
            l.TextColor = Color.Gray;
            if (Tools.DicValueString(field, "subdetailvaluecolor") != "")
              l.TextColor = Color.FromHex(Tools.DicValueString(field, "subdetailvaluecolor"));
            AbsoluteLayout.SetLayoutBounds(l, new Rectangle(x + detailKW+10, y, szv.Width+5, szv.Height+2));
            Children.Add(l);


            if (szk.Height > szv.Height)
              y = y + szk.Height + 2;
            else
              y = y + szv.Height + 2;
          }
        }
      }

      // The pill is sized to the status text + 10 by + 4. A pure white background is swapped for
      // FAFAFA so the pill stays visible on white.
      if (statusH > 0)
      {
        Size szstatus = PlatformApp.StringSize(Tools.DicValueString(field, "status"), "", Tools.lFontSmall, mainWidth);
        Frame f = new Frame();
        f.HasShadow = false;
        AbsoluteLayout.SetLayoutBounds(f, new Rectangle(x, y, szstatus.Width + 10, szstatus.Height + 4));
        f.BackgroundColor = Color.FromHex(Tools.DicValueString(field, "statusbackground"));
        if (Tools.DicValueString(field, "statusbackground").ToUpper() == "FFFFFF")
          f.BackgroundColor = Color.FromHex("FAFAFA");
        
        f.CornerRadius = 3;
        Children.Add(f);

        LPLabel l = Tools.ExCellLabel(Tools.DicValueString(field, "status"), "status", field, "000000");
        AbsoluteLayout.SetLayoutBounds(l, new Rectangle(x, y, szstatus.Width + 10, szstatus.Height + 4));
        l.HorizontalTextAlignment = TextAlignment.Center;
        Children.Add(l);

        y = y + statusH;
      }
      if (detailLeftW > 0)
      {
        Tools.DrawRating(this, x, detailLeftY + 1, Tools.DicValueString(field, "rating"), 13);
        y=y+detailLeftW;
      }

      // bottom marks the end of the left column and is where the detail button goes. bottomY is
      // the full cell bottom, including the bottom margin and the detail button space.
      double bottom = y;
      double bottomY = topMargin+padding * 2 + maxHeight + bottomMargin + detailBW;
      if (downH > 0)
      {
        Image i = new Image();
        if (Tools.DicValueString(field, "downimage") != "")
          i.Source = Tools.CorrectUrl(Tools.DicValueString(field, "downimage"),true);
        // The down image is centred horizontally just above the bottom margin.
        AbsoluteLayout.SetLayoutBounds(i, new Rectangle(leftMargin + cellInnerMargin + (mainWidth - downH) / 2, bottomY- downH-bottomMargin, downH, downH));
        Children.Add(i);
      }


      // "long" runs the divider across the whole screen width. Any other value spans mainWidth,
      // centred.
      if (Tools.DicValueString(field,"splitter")!="")
      {
        AbsoluteLayout e = new AbsoluteLayout();
        e.BackgroundColor = Color.FromHex(Tools.ColorSplit);
        AbsoluteLayout.SetLayoutBounds(e, new Rectangle((Tools.Width-mainWidth)/2, bottomY - 1, mainWidth, 0.5));
        if (Tools.DicValueString(field, "splitter") == "long")
          AbsoluteLayout.SetLayoutBounds(e, new Rectangle(0, bottomY - 1, Tools.Width, 0.5));

        Children.Add(e);
      }

      // A transparent full-row label catches taps on the row and reports "CLICK". Its ClassId
      // holds the row dictionary as JSON. Controls added after it lie above it, so they receive
      // their own taps.
      RLabel l1 = new RLabel();
      l1.BackgroundColor = Color.Transparent;
      l1.Text = "";
      l1.ClassId = Utils.JsonFromObject(field,false);
      if (MainAction != null)
      {
        TapGestureRecognizer act = new TapGestureRecognizer();
        act.Tapped += (o, e) => { MainAction("CLICK", this, null); };
        l1.GestureRecognizers.Add(act);
      }

      AbsoluteLayout.SetLayoutBounds(l1, new Rectangle(0, 0, Tools.Width, bottomY));
      Children.Add(l1);

      // The requested size covers the margins, paddings and content. From here maxHeight holds
      // this whole height, so the right-side controls below are centred against it.
      WidthRequest = Tools.Width - rightMargin;
      HeightRequest = topMargin + padding * 2 + maxHeight + bottomMargin;
      maxHeight = HeightRequest;
      foreach (RCellObject o in list2)
      {
        if (o.Key == "countbutton")
        {
          Button l = new Button();
          l.Text = o.Text;
          l.BackgroundColor = Color.FromHex(Tools.ColorRight);
          l.TextColor = Color.White;
          // Count buttons report "COUNT" without a value, so the handler reads the cell to decide
          // what to do.
          l.Clicked += (o1, e1) => { MainAction?.Invoke("COUNT", this, null); };
          AbsoluteLayout.SetLayoutBounds(l, o.Rect);
          Children.Add(l);
        }
      }
      // The detail button sits 5 units below the left column. On Android its text is measured in
      // upper case, which the platform button shows.
      if (detailBW > 0)
      {
        Button l = new Button();
        l.Text = Tools.DicValueString(field, "detailbutton");
        l.BackgroundColor = Color.FromHex(Tools.ColorRight);
        l.TextColor = Color.White;
        l.FontSize = Tools.lFontSmall;
        l.Clicked += (o, e) => { MainAction?.Invoke("OTHER", this, "DETAIL"); };
        string s = Tools.DicValueString(field, "detailbutton");
        if (Tools.isAndroid)
          s = s.ToUpper();
        Size sz1 = PlatformApp.StringSize(s, "", l.FontSize, 1000);
        if (Tools.isAndroid)
          AbsoluteLayout.SetLayoutBounds(l, new Rectangle(x, bottom + 5, sz1.Width + 30, 35));
        else
          AbsoluteLayout.SetLayoutBounds(l, new Rectangle(x, bottom + 5, sz1.Width +20, 25));
        Children.Add(l);
      }

      // The right controls are placed from this x, which leaves out the inner margin and gaps used
      // for the right texts.
      x = Tools.Width - rightMargin - radioW - radioSize - detailW ;
      y = topMargin + padding + (maxHeight - captionDetailH) / 2 + imH;
      if (Tools.DicValueString(field, "rightvalign").ToLower() == "start")
        y = topMargin + padding + imH;
      if (Tools.DicValueString(field, "rightvalign").ToLower() == "end")
        y = topMargin + padding + imH + (maxHeight - captionDetailH);

      // "rightbuttonbigstyle" picks Blue, BlueSmall or GraySmall. Any other value uses
      // GrayBlueSmall. A tap reports "RIGHTBUTTON" with the button caption.
      if (Tools.DicValueString(field, "rightbuttonbig") != "")
      { TornevioButtonType  a=TornevioButtonType.GrayBlueSmall;
        if (Tools.DicValueString(field, "rightbuttonbigstyle") == "Blue")
          a = TornevioButtonType.Blue;
        if (Tools.DicValueString(field, "rightbuttonbigstyle") == "BlueSmall")
          a = TornevioButtonType.BlueSmall;
        if (Tools.DicValueString(field, "rightbuttonbigstyle") == "GraySmall")
          a = TornevioButtonType.GraySmall;

        TornevioButton l = new TornevioButton(a, Tools.DicValueString(field, "rightbuttonbig"), detailW, new EventHandler((o,e)=>{MainAction?.Invoke("RIGHTBUTTON",this,Tools.DicValueString(field, "rightbuttonbig"));}), null, null, false);
        Rectangle rr = new Rectangle(x, y, detailW, 50);
        AbsoluteLayout.SetLayoutBounds(l, rr);
        Children.Add(l);
      }
      if (Tools.DicValueString(field,"rightcounter")!="")
      {
        TornevioCount l = null;
        // The counter's value, min, max and step come from keys. Each change reports
        // "RIGHTCOUNTER" with the new value as text.
        l = new TornevioCount(Tools.ToInt(Tools.DicValueString(field,"rightcounter")),(v)=>{MainAction?.Invoke("RIGHTCOUNTER",this,v.ToString());},Tools.ToInt(Tools.DicValueString(field, "rightcountermin")),
          Tools.ToInt(Tools.DicValueString(field, "rightcountermax")),Tools.ToInt(Tools.DicValueString(field, "rightcounterstep")));
        // The counter is right-aligned inside the column using its own requested width.
        Rectangle r = new Rectangle(x+detailW-l.WidthRequest, y, l.WidthRequest, 50);
        AbsoluteLayout.SetLayoutBounds(l, r);
        Children.Add(l);
      }

      if (Tools.DicValueString(field, "switch") != "")
      {
        // Switch images always use the app-wide colour scheme, not "specialscheme". The initial
        // state is read as a boolean from the "switch" key.
        RSwitch s = new RSwitch(Tools.ColorRenlevexScheme
          + "renlevex_switch_off.png", Tools.ColorRenlevexScheme + "renlevex_switch_on.png", Tools.ColorRenlevexScheme + "renlevex_switch_thumb.png", sz.Width, sz.Height);
        s.SetToggle(Tools.DicValueBoolean(field, "switch"));
        s.Toggled += (o, t) => { MainAction?.Invoke("SWITCH", this, t.ToString()); };
        Rectangle r = new Rectangle(x , y, sz.Width, sz.Height);
        AbsoluteLayout.SetLayoutBounds(s, r);
        Children.Add(s);

      }

      // The right button image reports "RIGHTBUTTON" with no extra value. "rightbuttonarea" adds
      // an invisible label with the same handler that widens the tap target leftward from the
      // button's right edge.
      if (Tools.DicValueString(field, "rightbutton") != "")
      {
        TapGestureRecognizer act = new TapGestureRecognizer();
        act.Tapped += (sender, e) => { MainAction?.Invoke("RIGHTBUTTON", this, null); };
        Image rightImg = new Image();
        rightImg.Source = Tools.DicValueString(field, "rightbutton");
        AbsoluteLayout.SetLayoutBounds(rightImg, rightRect);
        rightImg.GestureRecognizers.Add(act);
        rightImg.IsVisible = true;
        Children.Add(rightImg);
        if (Tools.DicValueString(field, "rightbuttonarea") != "")
        {
          double cx = rightRect.X;
          int w1 = 0;
          if (Tools.DicValueString(field, "rightbuttonarea").Contains("%"))
            w1 = Tools.Width / 100 * Tools.ToInt(Tools.DicValueString(field, "rightbuttonarea").Replace("%", ""));
          else
            w1 = Tools.DicValueInt(field, "rightbuttonarea");
          cx = rightRect.X + rightRect.Width- w1;
          Label l = new Label();
          AbsoluteLayout.SetLayoutBounds(l, new Rectangle(cx, rightRect.Y, w1, rightRect.Height));
          l.GestureRecognizers.Add(act);
          Children.Add(l);

        }
      }

      if (Next)
      {
        Image nextImg = new Image();
        if (Tools.DicValueString(field, "nextimage") != "")
          nextImg.Source = Tools.DicValueString(field, "nextimage");
        else
          nextImg.Source = "next.png";
        TapGestureRecognizer act = new TapGestureRecognizer();
        act.Tapped += (sender, e) => { MainAction?.Invoke("CLICK", this, null); };
        nextImg.GestureRecognizers.Add(act);
        AbsoluteLayout.SetLayoutBounds(nextImg, nextRect);
        nextImg.IsVisible = true;
        nextImg.Aspect = Aspect.AspectFill;
        Children.Add(nextImg);
      }
      // Zoom applies only when the corrected image URL starts with "http". A transparent label
      // over the picture opens a popup on the current page with the image at 90% of screen width.
      // This needs the page content to be an AbsoluteLayout, otherwise the cast throws.
      if (imageZoom)
      {
        string sch = Tools.CorrectUrl(Tools.DicValueString(field, "image"), true);
        if (sch.Length > 4 && (sch.Substring(0, 4)).ToLower() == "http")
        {
          LPLabel l3 = new LPLabel();
          l3.ClassId = sch;
          l3.Tap = true;
          l3.OnTap += (sender, e) =>
          {
            ContentPage cp = (ContentPage)Tools.CurrentPage();
            if (cp == null)
              return;
            AbsoluteLayout al = (AbsoluteLayout)cp.Content;
            TornevioPopup l4 = new TornevioPopup("imageBig", al, "", Tools.ColorRenlevexFrame, true, true, false);
            l4.MainScroll.ChildAddImage(((LPLabel)sender).ClassId, (Tools.Width * 0.9).ToString("0"), TextAlignment.Center);
            l4.MainScroll.ChildAddSpace(20);
            l4.Show();
          };
          AbsoluteLayout.SetLayoutBounds(l3, picRect);
          Children.Add(l3);
        }
      }
      // Convert.ToBoolean accepts only "true" or "false" in any case and throws FormatException
      // otherwise. Tapping reports "CHECK" only; the cell changes state when the handler calls
      // Check.
      if (Tools.DicValueString(field,"checked")!="")
      {
        Image img = new Image();
        if (Convert.ToBoolean(Tools.DicValueString(field, "checked")))
        img.Source = sPathColor + sWithCheck + "_on.png";
        else
          img.Source = sPathColor + sWithCheck + "_off.png";
        AbsoluteLayout.SetLayoutBounds(img, picRect);
        TapGestureRecognizer tap = new TapGestureRecognizer();
        tap.Tapped += (o, e) => { if (MainAction != null) MainAction("CHECK", this, null); };
        img.GestureRecognizers.Add(tap);
        Children.Add(img);
      }
      // A positive "warning" count shows a badge image with the number over it in the right-button
      // square. Taps on it report "WARNING", and the label is disabled on iOS.
      if (Tools.DicValueInt(field, "warning") > 0)
      {
        Image img = new Image();
        img.Source = "renlevex_warning.png";
        AbsoluteLayout.SetLayoutBounds(img, rightRect);
        Children.Add(img);
        LPLabel l = new LPLabel();
        l.IsEnabled = !Tools.isIOS;
        l.Text = Tools.DicValueString(field, "warning");
        l.TextColor = Color.White;
        l.FontSize = Tools.lFontSmall;
        l.HorizontalTextAlignment = TextAlignment.Center;
        l.VerticalTextAlignment = TextAlignment.Center;
        AbsoluteLayout.SetLayoutBounds(l, rightRect);
        TapGestureRecognizer tap = new TapGestureRecognizer();
        tap.Tapped += (o, e) => { MainAction?.Invoke("WARNING", this, null); };
        l.GestureRecognizers.Add(tap);
        Children.Add(l);
      }
    }
  }
}
