/*
 * A composite input control on an AbsoluteLayout: a rounded frame as first child, then an optional
 * right button, counter or close icon, up to three prefix labels, and for each slot either a
 * tappable label (combo types) or a text entry. Every interaction goes to one callback as
 * action(slot, event name, this). Taking focus turns the frame border blue and DeselectOther
 * unfocuses active siblings, while UnFocus restores gray. Entries run DoMask on each text change,
 * and since the rewrite raises TextChanged again, the callback only sees text already in masked
 * form.
 */
using System;
using Brinovo;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Common
{
  public class TornevioEdit : AbsoluteLayout
  {
    public const int EditLable = 1; // позиция значения для SetValue/GetValue
    public int CountMin = 0;
    public int CountMax = 100;
    /// <summary>
    /// Last value reported by the counter callback; GetValue reads the counter itself instead.
    /// </summary>
    int CountValue = 0;
    /// <summary>
    /// Set true in DeselectOther; sibling controls check it to decide whom to unfocus.
    /// </summary>
    public bool IsActive = false;
    /// <summary>
    /// When set, UnFocus also hides this popup's drop list.
    /// </summary>
    public TornevioPopup ParentTornevioPopup = null;

    /// <summary>
    /// Entries for slots 1–3; all null for combo and counter types, and Edit2/Edit3 stay null
    /// unless prefix2/prefix3 are non-empty.
    /// </summary>
    public REntry Edit1 = null;
    public REntry Edit2 = null;
    public REntry Edit3 = null;
    /// <summary>
    /// Assigned only when prefix1 is non-empty, yet SetPrefix writes to it unconditionally.
    /// </summary>
    public RLabel Prefix1 = null;
    public TornevioEditMask EditMask = TornevioEditMask.NumberAndString;
    private RLabel Label1 = null;
    private TornevioCount gCount;
    public TornevioButton RightButton = null;
    /// <summary>
    /// Right-button caption; SetValue routes slot 1 to the counter only when it equals "COUNT".
    /// </summary>
    string gRightButton;

    /// <summary>
    /// Only phone, date and time switch to the numeric keyboard, and only on Edit1, so Edit1 must
    /// exist; the mask itself applies to every entry through DoMask.
    /// </summary>
    public void SetEditMask(TornevioEditMask mask)
    {
      EditMask = mask;
      switch(mask)
      {
        case TornevioEditMask.Phone:
        case TornevioEditMask.Date:
        case TornevioEditMask.Time:
          Edit1.Keyboard = Keyboard.Numeric;
          break;
      }
    }

    /// <summary>
    /// Marks this control active, then scans siblings in the parent AbsoluteLayout and unfocuses
    /// any other active TornevioEdit or TornevioDiapazon; with any other parent type only the flag
    /// is set.
    /// </summary>
    private void DeselectOther()
    {
      IsActive = true;
      if (this.Parent is AbsoluteLayout)
      {
        foreach (View c1 in ((AbsoluteLayout)this.Parent).Children)
        {
          if (c1 is TornevioEdit && ((TornevioEdit)c1).IsActive == true && c1 != this)
            ((TornevioEdit)c1).UnFocus();
  
          if (c1 is TornevioDiapazon && ((TornevioDiapazon)c1).IsActive == true && c1 != this)
            ((TornevioDiapazon)c1).UnFocus();
        }
      }
    }
    
    /// <summary>
    /// Slot 1 prefers Edit1 text, then Label1 text, then the counter value; slots 2 and 3 read
    /// their entries directly, and any other position yields null.
    /// </summary>
    public object GetValue(int pos)
    {
      if (pos == 1)
      {
        if (Edit1 != null)
        {
          return Edit1.Text;
        }
        if (Label1 != null)
        {
          return Label1.Text;
        }
        if (gCount != null)
        {
          return gCount.Value;
        }
      }
      if (pos == 2)
        return Edit2.Text;
      if (pos == 3)
        return Edit3.Text;
      return null;
    }

    /// <summary>
    /// Writing an entry's Text raises TextChanged, so the mask and the callback run as if the user
    /// had typed.
    /// </summary>
    public void SetValue(int pos, string value)
    {
      if (pos == 1)
      {
        if (Edit1 != null)
          Edit1.Text = value;
        if (Label1 != null)
          Label1.Text = value;
        if (gRightButton == "COUNT")
        {
          gCount.SetValue(Tools.ToInt(value));
        }
      }
      if (pos == 2)
        Edit2.Text = value;
      if (pos == 3)
        Edit3.Text = value;
    }

    /// <summary>
    /// The stored name also drives SetValue's counter routing, even if no button was built.
    /// </summary>
    public void SetButtonName(string name)
    {
      gRightButton = name;
      if (RightButton != null)
        RightButton.SetCaption(name);
    }

    /// <summary>
    /// Re-lays out a single slot around the new prefix width; with prefix width 60 and WidthRequest
    /// 300, the prefix spans x=10 width 70 and the value x=75 width 300-50-60=190.
    /// </summary>
    public void SetPrefix(string value)
    {
      Prefix1.Text = value;
      Size size = PlatformApp.StringSize(value, "", Tools.FontSmall, 1000);
      AbsoluteLayout.SetLayoutBounds(Prefix1, new Rectangle(10, 0, size.Width + 10, 50));
      if (Edit1 != null)
        AbsoluteLayout.SetLayoutBounds(Edit1, new Rectangle(size.Width + 15, 0, WidthRequest - 50 - size.Width, 50));
      if (Label1 != null)
        AbsoluteLayout.SetLayoutBounds(Label1, new Rectangle(size.Width + 15, 0, WidthRequest - 50 - size.Width, 50));
    }

    /// <summary>
    /// Relies on the constructor having added the frame as child 0.
    /// </summary>
    public void UnFocus()
    {
      ((RFrame)this.Children[0]).BorderColor = Color.FromHex(Tools.ColorRenlevexGrayText);
      ((RFrame)this.Children[0]).Refresh();
      if(ParentTornevioPopup != null)
        ParentTornevioPopup.DropListHide();
    }

    /// <summary>
    /// w starts at width-20, shrinks by the right button and close icon, and is then split evenly
    /// among the n slots.
    /// </summary>
    public TornevioEdit(TornevioEditType type, string prefix1, string value1, int width, Action<int, string, TornevioEdit> action, bool onpopup = true, string rightbutton = "", string prefix2 = "", string value2 = "", string prefix3 = "", string value3 = "")
    {
      WidthRequest = width;
      double w = width - 20;
      gRightButton = rightbutton;

      // One slot per non-empty prefix beyond the first: prefix2 "B" with prefix3 "" gives n=2.
      int n = 1;
      if (prefix2 != "")
        n++;
      if (prefix3 != "")
        n++;

      // Must be added first, because every focus handler casts Children[0] to RFrame.
      RFrame frame = new RFrame();
      frame.HasShadow = false;
      frame.BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
      if (onpopup == true)
        frame.BackgroundColor = Color.FromHex(Tools.ColorRenlevexFrame);
      frame.BorderColor = Color.FromHex(Tools.ColorRenlevexGrayText);
      frame.BorderWidth = 1;
      frame.CornerRadius = 20;
      AbsoluteLayout.SetLayoutBounds(frame, new Rectangle(0, 0, width, 50));
      this.Children.Add(frame);

      WidthRequest = width;
      HeightRequest = 60;

      if (rightbutton != "" && rightbutton != null)
      {
        TapGestureRecognizer tap3 = new TapGestureRecognizer();
        tap3.Tapped += (o, e) => { action(0, "Button", this); };

        Size size3 = PlatformApp.StringSize(rightbutton, "Bold", Tools.FontSmall, 1000);

        // The button is text width plus 40, right-aligned 5 from the edge; with width 300 and text
        // width 60 it sits at x=195 width 100, and w drops from 280 to 180.
        RightButton = new TornevioButton(TornevioButtonType.MenuActive, rightbutton, size3.Width + 40, (o, e) => { action(0, "Button", this); });
        AbsoluteLayout.SetLayoutBounds(RightButton, new Rectangle(width - 5 - RightButton.WidthRequest, 5, RightButton.WidthRequest, 40));
        this.Children.Add(RightButton);
        w -= size3.Width + 40;
      }

      if (type == TornevioEditType.Counter)
      {
        // Each count change highlights the frame, stores the value, deselects siblings and reports
        // slot 1 as "TextChanged".
        gCount = new TornevioCount(Tools.ToInt(value1), (i) => {
          ((RFrame)this.Children[0]).BorderColor = Color.FromHex(Tools.ColorRenlevexBlue);
          CountValue = i;
          DeselectOther();
          action(1, "TextChanged", this);
        }, CountMin, CountMin);
        AbsoluteLayout.SetLayoutBounds(gCount, new Rectangle(width - 5 - gCount.WidthRequest, 5, gCount.WidthRequest, 40));
        this.Children.Add(gCount);

      }

      // The close icon sends the same (0, "Button") as the right button, so the callback cannot
      // tell them apart.
      if (type == TornevioEditType.EditWithClose || type == TornevioEditType.ComboWithClose)
      {
        TapGestureRecognizer tap3 = new TapGestureRecognizer();
        tap3.Tapped += (o, e) => { action(0, "Button", this); };

        Image img = new Image();
        img.Source = "b_renlevex_popup_close.png";
        AbsoluteLayout.SetLayoutBounds(img, new Rectangle(width - 45, 5, 40, 40));
        img.GestureRecognizers.Add(tap3);
        this.Children.Add(img);

        w -= 40;
      }

      // Slot i starts at (w/n)*(i-1); with w=280, n=2 and a slot-2 prefix 30 wide, the prefix sits
      // at x=150 and the entry at x=185 with width 110.
      for (int i = 1; i <= n; i++)
      {
        string prefix = prefix1;
        if (i == 2) prefix = prefix2;
        if (i == 3) prefix = prefix3;
        Size size = PlatformApp.StringSize(prefix, "", Tools.FontSmall, 1000);
        if (prefix != "")
        {
          RLabel l1 = new RLabel();
          l1.FontSize = Tools.FontSmall;
          l1.TextColor = Color.FromHex(Tools.ColorRenlevexGrayText);
          l1.VerticalTextAlignment = TextAlignment.Center;
          l1.Text = prefix;
          AbsoluteLayout.SetLayoutBounds(l1, new Rectangle((w / n) * (i - 1) + 10, 0, size.Width + 10, 50));
          this.Children.Add(l1);

          // Only the first prefix is kept as Prefix1 and made tappable, reporting "Button".
          if (i == 1)
          {
            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += (sender, e) => { action(0, "Button", this); };
            Prefix1 = l1;
            Prefix1.GestureRecognizers.Add(tap);
          }
        }

        // Combo types show a label instead of an entry; with several slots Label1 ends up holding
        // the last one, and every tap reports slot 1.
        if (type == TornevioEditType.Combo || type == TornevioEditType.ComboWithClose)
        {
          TapGestureRecognizer tap = new TapGestureRecognizer();
          tap.Tapped += (o, e) => {
            ((RFrame)this.Children[0]).BorderColor = Color.FromHex(Tools.ColorRenlevexBlue);
            ((RFrame)this.Children[0]).Refresh();
            DeselectOther();
            action(1, "Focused", this); 
          };

          Label1 = new RLabel();
          Label1.FontSize = Tools.FontSmall;
          Label1.TextColor = Color.FromHex(Tools.ColorRenlevexText);
          Label1.VerticalTextAlignment = TextAlignment.Center;
          Label1.Text = value1;
          Label1.LineBreakMode = LineBreakMode.TailTruncation;
          Label1.GestureRecognizers.Add(tap);
          AbsoluteLayout.SetLayoutBounds(Label1, new Rectangle((w / n) * (i - 1) + size.Width + 15, 0, w / n - size.Width, 50));
          this.Children.Add(Label1);
        }
        else
        if (type != TornevioEditType.Counter) // default
        {
          // A per-iteration copy so each entry's handlers report their own slot rather than the
          // loop's final value.
          int idx = i;
          REntry e = new REntry();
          e.FontSize = Tools.FontSmall;
          e.TextColor = Color.FromHex(Tools.ColorRenlevexText);
          // value1 is the default, replaced below for slots 2 and 3.
          e.Text = value1;
          e.PlaceholderColor = Color.FromHex(Tools.ColorRenlevexGrayText);
          e.Border = false;

          if (i == 2)
          {
            e.Text = value2;
          }
          if (i == 3)
          {
            e.Text = value3;
          }

          AbsoluteLayout.SetLayoutBounds(e, new Rectangle((w / n) * (i-1) + size.Width + 15, 0, w / n - size.Width, 50));

          this.Children.Add(e);

          // When DoMask rewrites the text, the callback is skipped here and fires on the
          // TextChanged raised by that rewrite.
          e.TextChanged += (o, ea) =>
          {
              if (DoMask(e) == false)
                action(idx, "TextChanged", this);
          };

          e.Completed += (o, ea) => { action(idx, "TextCompleted", this); };

          e.Focused += (o, ea) =>
          {
            ((RFrame)this.Children[0]).BorderColor = Color.FromHex(Tools.ColorRenlevexBlue);
            ((RFrame)this.Children[0]).Refresh();
            AbsoluteLayout.SetLayoutBounds(this.Children[0], new Rectangle(0, 0, width, 50));
            DeselectOther();
            action(idx, "Focused", this);
          };

          e.Unfocused += (o, ea) =>
          {
            ((RFrame)this.Children[0]).BorderColor = Color.FromHex(Tools.ColorRenlevexGrayText);
            ((RFrame)this.Children[0]).Refresh();
            AbsoluteLayout.SetLayoutBounds(this.Children[0], new Rectangle(0, 0, width, 50));
            action(idx, "Unfocused", this);
          };

          if (i == 1)
          {
            Edit1 = e;
          }
          if (i == 2)
          {
            Edit2 = e;
          }
          if (i == 3)
          {
            Edit3 = e;
          }
        }
      }

    }

    /// <summary>
    /// Keeps only '+' and digits, then inserts marks at positions that include earlier insertions:
    /// "9161234567" becomes "(916)123-45-67". With russianprefix, j=2 shifts every mark two
    /// characters right; DoMask never passes it.
    /// </summary>
    private string PhoneMask(string st, bool russianprefix = false)
    {
      st = Utils.JustSignes(st, "+0123456789");
      string ss = st;
      int j = 0;

      if (russianprefix) j = 2;

      if (st.Length > 0 + j) ss = ss.Insert(0 + j, "("); 
      if (st.Length > 3 + j) ss = ss.Insert(4 + j, ")");
      if (st.Length > 6 + j) ss = ss.Insert(8 + j, "-");
      if (st.Length > 8 + j) ss = ss.Insert(11 + j, "-");
      return ss;
    }
    /// <summary>
    /// Digits only, dots after the second and fourth digit, capped at 10 characters: "123456789"
    /// becomes "12.34.5678".
    /// </summary>
    private string DateMask(string st)
    {
      st = Utils.JustSignes(st, "0123456789");
      string ss = st;
      if (st.Length > 2) ss = ss.Insert(2, ".");
      if (st.Length > 4) ss = ss.Insert(5, "."); 
      if (ss.Length > 10) ss = ss.Substring(0, 10);
      return ss;
    }
    /// <summary>
    /// Digits only, a colon after two digits, capped at 5: "12345" becomes "12:34".
    /// </summary>
    private string TimeMask(string st)
    {
      st = Utils.JustSignes(st, "0123456789");
      string ss = st;
      if (st.Length > 2) ss = ss.Insert(2, ":");
      if (ss.Length > 5) ss = ss.Substring(0, 5);
      return ss;
    }
    /// <summary>
    /// NumberAndString leaves the text untouched; returns true only when the text was rewritten,
    /// telling the caller to skip the callback.
    /// </summary>
    private bool DoMask(Entry en)
    {
      string s1 = en.Text;
      string s2 = s1;

      if (EditMask == TornevioEditMask.Upper)
      {
        s2 = s1.ToUpper();
      }

      if (EditMask == TornevioEditMask.Phone)
      {
        s2 = PhoneMask(s1);
      }

      if (EditMask == TornevioEditMask.Date)
      {
        s2 = DateMask(s1);
      }

      if (EditMask == TornevioEditMask.Time)
      {
        s2 = TimeMask(s1);
      }

      if (s1 != s2)
      {
        en.Text = s2;
        return true;
      }
      return false;
    }

  }
}
