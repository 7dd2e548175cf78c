/*
 * Static helpers for the partial App class that build and drive shared page UI: a search bar with
 * optional buttons and a cancel button, swipe-to-close handling over a snapshot image, and theme
 * recoloring of named views. Views are found again later by their ClassId through FindByClassName,
 * so the ClassId strings assigned here must match those the handlers and other pages look up. The
 * file also sends the push token to the server once a main token exists, reacts to incoming pushes
 * by opening a page or a link, and keeps wList, which maps a page to the Id of one child view of
 * its "main" layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common;
using Xamarin.Forms;
using Plugin.Fingerprint;
using Newtonsoft.Json;
using Microsoft.AppCenter.Analytics;
using System.Net.Http;

namespace Brinovo
{
 public partial class App : Application
 {

  /// <summary>
  /// Builds the search panel, adds it to mn at the y offset in opt["top"] and returns its height.
  /// Example with EntryHeight 40, Width 360, not iOS, and a search button: sfs = 30, the frame is
  /// placed at (10, 5) with width 360-45-10 = 305, the search icon sits at x = 320, and the
  /// returned height is 40 + 2 - 1 = 41.
  /// </summary>
  public static int SearchLine(AbsoluteLayout mn, Dictionary<string, object> opt, Action<string> onsearch, Action<string> onbuttonclick)
  {
   AbsoluteLayout searchpan = new AbsoluteLayout();
   searchpan.ClassId = "searchpan";
   searchpan.BackgroundColor = Color.FromHex(Tools.DicValueString(opt, "backgroundcolor"));
   // Icon and frame size. It is 10 less than the entry height, so icons are centered with a
   // 5-pixel margin. On iOS it is the full entry height.
   int sfs = Tools.EntryHeight - 10;
   if (Tools.isIOS) sfs = Tools.EntryHeight;
   int leftpos = 10;
   int righright = 10;
   int rightbuttonwidth = 0;
   int ots = 0;
   int otscap = 0;
   int vc = Tools.ToInt(Tools.DicValueString(opt, "top"));
   // The frame's right edge is pulled in to make room for the search icon, and a right button
   // takes a further sfs + 5 from the edit width.
   if (Tools.DicValueString(opt, "searchbutton") != "") righright = sfs + 15;
   if (Tools.DicValueString(opt, "rightbutton") != "") rightbuttonwidth = sfs + 5;
   TapGestureRecognizer tap = new TapGestureRecognizer();
   // One shared recognizer for all tappable icons. The caller tells them apart by the sender's
   // ClassId: "leftbutton", "searchbutton" or "rightbutton".
   tap.Tapped += (object sender, EventArgs e) =>
   {
    if (onbuttonclick != null)
    {
     onbuttonclick((sender as View).ClassId);
    };
   };

   // These rectangles are computed before leftpos moves past a left icon, so the frame always
   // starts at x = 10 and the left icon is drawn inside it. The handlers below reuse them to
   // restore the resting layout.
   Rectangle rframe = new Rectangle(leftpos, (Tools.EntryHeight - sfs) / 2, Tools.Width - righright - leftpos, sfs);
   // Placeholder only. ledit is reassigned further down, and because the handlers capture the
   // variable rather than its value, they see that final rectangle.
   Rectangle ledit = new Rectangle(0, 0, 0, 0);
   Rectangle rsearchb = new Rectangle(Tools.Width - righright + 5, (Tools.EntryHeight - sfs) / 2 + ots + otscap, sfs, sfs);
   Rectangle rbutton = new Rectangle(Tools.Width - righright - rightbuttonwidth, (Tools.EntryHeight - sfs) / 2 + ots + otscap, sfs, sfs);

   Frame frame = new Frame();
   frame.ClassId = "frame";
   frame.HasShadow = false;
   frame.CornerRadius = sfs / 2;
   frame.BorderColor = Color.FromHex("12000000");
   frame.BackgroundColor = Color.FromHex("12000000");
   AbsoluteLayout.SetLayoutBounds(frame, rframe);
   searchpan.Children.Add(frame);
   if ((Tools.DicValueString(opt, "leftbutton") != "") || (Tools.DicValueString(opt, "leftimage") != ""))
   {
    Image lbutton = new Image();
    lbutton.ClassId = "leftbutton";
    string lsrc = Tools.DicValueString(opt, "leftimage");
    // A "leftimage" is a plain icon. Only a "leftbutton" gets the tap recognizer.
    if (lsrc == "")
    {
     lsrc = Tools.DicValueString(opt, "leftbutton");
     lbutton.GestureRecognizers.Add(tap);
    }
    lbutton.Source = lsrc;
    AbsoluteLayout.SetLayoutBounds(lbutton, new Rectangle(leftpos + sfs / 4, (Tools.EntryHeight - sfs) / 2 + ots + otscap, sfs, sfs));
    searchpan.Children.Add(lbutton);
    leftpos = leftpos + sfs + sfs / 4;
   }
   if (Tools.DicValueString(opt, "searchbutton") != "")
   {
    Image sbutton = new Image();
    sbutton.ClassId = "searchbutton";
    sbutton.Source = Tools.DicValueString(opt, "searchbutton");
    AbsoluteLayout.SetLayoutBounds(sbutton, rsearchb);
    sbutton.GestureRecognizers.Add(tap);
    searchpan.Children.Add(sbutton);
   }
   if (Tools.DicValueString(opt, "rightbutton") != "")
   {
    Image rbutton2 = new Image();
    rbutton2.ClassId = "rightbutton";
    rbutton2.Source = Tools.DicValueString(opt, "rightbutton");
    AbsoluteLayout.SetLayoutBounds(rbutton2, rbutton);
    rbutton2.GestureRecognizers.Add(tap);
    if (Tools.DicValueString(opt, "rightbuttonvisible") != "") rbutton2.IsVisible = Tools.ToBoolean(Tools.DicValueString(opt, "rightbuttonvisible"));
    searchpan.Children.Add(rbutton2);
   }
   if (Tools.DicValueString(opt, "cancelbutton") != "")
   {
    // The cancel width is measured from the uppercase caption in the small font, plus 15 padding,
    // so the button sits flush with the right edge.
    double w = PlatformApp.StringSize("ОТМЕНИТЬ", "", Tools.FontSmall, 1000).Width + 15;
    Button can = new Button();
    can.ClassId = "cancel";
    can.BackgroundColor = Color.FromHex("00000000");
    can.TextColor = Color.FromHex(Tools.DicValueString(opt, "cancelcolor"));
    can.FontSize = Tools.FontSmall;
    can.Text = "Отменить";
    can.IsVisible = false;
    // Clears the text, hides the keyboard and the cancel button, and puts the frame, edit and
    // icons back at their resting rectangles before reporting "cancel". Views are looked up again
    // through mn by ClassId, which reassigns the captured locals searchpan, can and frame.
    can.Clicked += delegate
    {
     sfs = Tools.EntryHeight - 10;
     searchpan = (AbsoluteLayout)mn.FindByClassName("searchpan");
     can = (Button)searchpan.FindByClassName("cancel");
     var edit = (REntry)searchpan.FindByClassName("edit");
     frame = (Frame)searchpan.FindByClassName("frame");
     View searchbtn = searchpan.FindByClassName("searchbutton");
     View rightbut = searchpan.FindByClassName("rightbutton");
     edit.Text = "";
     PlatformApp.HideKeyboard();
     can.IsVisible = false;
     AbsoluteLayout.SetLayoutBounds(frame, rframe);
     AbsoluteLayout.SetLayoutBounds(edit, ledit);
     if (rightbut != null) AbsoluteLayout.SetLayoutBounds(rightbut, rbutton);
     if (searchbtn != null) AbsoluteLayout.SetLayoutBounds(searchbtn, rsearchb);
     if (onbuttonclick != null) onbuttonclick("cancel");
    };
    AbsoluteLayout.SetLayoutBounds(can, new Rectangle(Tools.Width - 10 - w, ots + otscap, w, Tools.EntryHeight));
    searchpan.Children.Add(can);
   }
   REntry search = new REntry();
   search.Border = false;
   search.ClassId = "edit";
   search.TextColor = Color.FromHex(Tools.DicValueString(opt, "searchtextcolor"));
   search.PlaceholderColor = Color.FromHex("AA" + Tools.DicValueString(opt, "searchtextcolor"));
   search.FontSize = Tools.FontSmall;
   search.BackgroundColor = Color.FromHex("00FFFFFF");
   search.Placeholder = Tools.DicValueString(opt, "placeholder");
   search.Text = Tools.DicValueString(opt, "value");
   // Does nothing unless a cancel button was requested. On focus it shows cancel and shifts the
   // frame, edit and icons left by the cancel width plus 5. On blur it restores the rectangles
   // built above.
   search.Focused += delegate (object sender, FocusEventArgs e)
   {
    if (Tools.DicValueString(opt, "cancelbutton") == "") return;
    searchpan = (AbsoluteLayout)mn.FindByClassName("searchpan");
    var can2 = (Button)searchpan.FindByClassName("cancel");
    var edit2 = (REntry)searchpan.FindByClassName("edit");
    frame = (Frame)searchpan.FindByClassName("frame");
    View searchbtn2 = searchpan.FindByClassName("searchbutton");
    View rightbut2 = searchpan.FindByClassName("rightbutton");
    sfs = Tools.EntryHeight - 10;
    if (e.IsFocused == true)
    {
     can2.IsVisible = true;
     AbsoluteLayout.SetLayoutBounds(frame, new Rectangle(rframe.Left, (double)rframe.Top,
     rframe.Width - can2.Width - 5, (double)rframe.Height)); ;
     AbsoluteLayout.SetLayoutBounds(search, new Rectangle(ledit.Left, (double)ledit.Top,
     ledit.Width - can2.Width - 5, (double)ledit.Height));
     if (rightbut2 != null) AbsoluteLayout.SetLayoutBounds(rightbut2, new Rectangle(rbutton.Left - can2.Width - 5, (double)rbutton.Top,
     (double)rbutton.Width, (double)rbutton.Height));
     if (searchbtn2 != null) AbsoluteLayout.SetLayoutBounds(searchbtn2, new Rectangle(rsearchb.Left - can2.Width - 5, (double)rsearchb.Top,
     (double)rsearchb.Width, (double)rsearchb.Height));
    }
    if (e.IsFocused == false)
    {
     can2.IsVisible = false;
     AbsoluteLayout.SetLayoutBounds(frame, rframe);
     AbsoluteLayout.SetLayoutBounds(search, ledit);
     if (rightbut2 != null) AbsoluteLayout.SetLayoutBounds(rightbut2, rbutton);
     if (searchbtn2 != null) AbsoluteLayout.SetLayoutBounds(searchbtn2, rsearchb);
    }
   };
   // Every text change goes to onsearch. With "globalsearch" set, SearchAction gets mode 0 for
   // empty or null text and mode 1 otherwise, plus the y just below the panel.
   search.TextChanged += delegate (object sender, TextChangedEventArgs e)
   {
    if (onsearch != null) onsearch(search.Text);
    if (Tools.DicValueString(opt, "globalsearch") != "")
    {
     if ((search.Text == null) || (search.Text == "")) SearchAction(mn, 0, search.Text, vc + Tools.EntryHeight + otscap + ots, onbuttonclick);
     else SearchAction(mn, 1, search.Text, vc + Tools.EntryHeight + otscap + ots, onbuttonclick);
    }
   };
   // With global search on, Enter first tries to click an open completion panel. It falls back to
   // SearchAction mode 2 only when none is found.
   search.Completed += delegate (object sender, EventArgs e)
   {
    if (onbuttonclick != null) onbuttonclick("complete");

    if (Tools.DicValueString(opt, "globalsearch") != "")
    {
     bool sres = TrySearchComplete(mn);
     if (!sres) SearchAction(mn, 2, search.Text, vc + Tools.EntryHeight + otscap + ots, onbuttonclick);
    }
   };
   // The edit starts after any left icon and stops before the right button and search icon, less a
   // quarter icon of padding.
   ledit = new Rectangle(leftpos, ots, Tools.Width - leftpos - rightbuttonwidth - righright - sfs / 4, Tools.EntryHeight);
   AbsoluteLayout.SetLayoutBounds(search, ledit);
   searchpan.Children.Add(search);

   // The panel height is EntryHeight + 1. iOS gets 8 more pixels.
   int lplus = Tools.EntryHeight + (ots + 1) * 2 - 1 + otscap;
   if (Tools.isIOS) lplus += 8;
   AbsoluteLayout.SetLayoutBounds(searchpan, new Rectangle(0, vc, Tools.Width, lplus));
   mn.Children.Add(searchpan);
   return lplus;
  }

  /// <summary>
  /// Checks "searchcomplete1" through "searchcomplete5" in order and clicks the "SearchCompleteBtn"
  /// in the first one found. Returns false when none exists, so the caller runs its own search.
  /// </summary>
  private static bool TrySearchComplete(AbsoluteLayout ma)
  {
   AbsoluteLayout scomplete = null;
   for (int i = 1; i <= 5; i++)
   {
    string cname = "searchcomplete" + i.ToString();
    scomplete = (AbsoluteLayout)ma.FindByClassName(cname);
    if (scomplete != null) break;
   }
   if (scomplete == null) return false;
   Button button = (Button)scomplete.FindByClassName("SearchCompleteBtn");
   button.SendClicked();
   return true;
  }

  /// <summary>
  /// A null snapshot hides the swipe background, and OnSwipe then ignores gestures. The stream
  /// factory builds a new MemoryStream over the bytes each time the source is loaded.
  /// </summary>
  public static void SwipePrepare(Image swipeback, byte[] pshot)
  {
   swipeback.IsVisible = (pshot != null);
   swipeback.Aspect = Aspect.Fill;
   if (pshot != null) swipeback.Source = ImageSource.FromStream(() => new MemoryStream(pshot));
  }

  /// <summary>
  /// The background is stretched up by the status bar height so it also covers the area behind it.
  /// The 25-wide border straddles the left edge at x = -12. The 20-wide "swipeleft" strip runs from
  /// TopGrid to the bottom.
  /// </summary>
  public static void SwipeResize(ContentPage pg)
  {
   View main = pg.Content.FindByClassName("main");
   View swipeborder = pg.Content.FindByClassName("swipeborder");
   View swi2 = pg.Content.FindByClassName("swipeback");
   View swi1 = pg.Content.FindByClassName("swipeleft");
   AbsoluteLayout.SetLayoutBounds(main, new Rectangle(0, 0, Tools.Width, Tools.Height));
   AbsoluteLayout.SetLayoutBounds(swi2, new Rectangle(0, -Tools.ScreenStatusHeight, Tools.Width, Tools.Height + Tools.ScreenStatusHeight));
   AbsoluteLayout.SetLayoutBounds(swipeborder, new Rectangle(-12, 0, 25, Tools.Height));
   AbsoluteLayout.SetLayoutBounds(swi1, new Rectangle(0, Tools.TopGrid, 20, Tools.Height - Tools.TopGrid));
  }
  /// <summary>
  /// Смахивание для закрытия страниц (обработчик смахивания)
  /// </summary>
  /// <param name="pg">Страница</param>
  /// <param name="sender">Источник события</param>
  /// <param name="e">Аргументы события</param>
  /// <param name="OnClose">Действие по закрытию страницы</param>
  public static void OnSwipe(ContentPage pg, object sender, PanUpdatedEventArgs e, EventHandler OnClose)
  {
   View swipeback = pg.Content.FindByClassName("swipeback");
   // Without a visible snapshot behind the page, or on a leftward drag, the gesture is ignored.
   if (!swipeback.IsVisible) return;
   View main = pg.Content.FindByClassName("main");
   View dr = pg.Content.FindByClassName("swipeborder");
   double posdif = e.TotalX;
   if (posdif < 0) return;
   // The page and border follow the finger, while the snapshot moves at a quarter rate from
   // -Width/4 toward 0. With Width 360 and a 120 drag, main is at 120 and the snapshot at -60.
   if (e.StatusType == GestureStatus.Running)
   {
    main.TranslateTo(posdif, 0, 1);
    swipeback.TranslateTo(-(Tools.Width - posdif) / 4, 0, 1);
    dr.TranslateTo(posdif, 0, 1);
   }
   if (e.StatusType == GestureStatus.Completed)
   {
    // The decision uses main's last translation, not the final gesture delta. Past half the width,
    // the page slides out in 250 ms. Otherwise it snaps back.
    if (main.TranslationX > (Tools.Width / 2))
    {
     main.TranslateTo(Tools.Width, 0, 250);
     swipeback.TranslateTo(0, 0, 250);
     dr.TranslateTo(Tools.Width, 0, 250);
     // Fires once, 300 ms later, after the slide-out animation has finished. Returning false stops
     // the timer from repeating.
     Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
     {
      OnClose(sender, e);
      return false;
     });
    }
    else
    {
     main.TranslateTo(0, 0, 250);
     dr.TranslateTo(0, 0, 250);
    }
   }
  }

  /// <summary>
  /// Reapplies the current theme colors to the standard views of a page. Every lookup tolerates a
  /// missing view or one of another type, because an "is" test on null is false. Button images are
  /// replaced only when a name is passed, and they are prefixed with Tools.ColorFix.
  /// </summary>
  public static void UpdateColor(AbsoluteLayout main, string lbtn = null, string rbtn = null)
  {
   main.BackgroundColor = Color.FromHex(Tools.ColorBackground);
   View vleft = main.FindByClassName("left");
   View vright = main.FindByClassName("right");
   View vcaption = main.FindByClassName("caption");
   View grid1 = main.FindByClassName("grid1");
   View grid2 = main.FindByClassName("grid2");
   View panel1 = main.FindByClassName("panel1");
   View panel2 = main.FindByClassName("panel2");
   View captionback = main.FindByClassName("captionback");
   if (captionback != null) ((AbsoluteLayout)captionback).BackgroundColor = Color.FromHex(Tools.ColorBackground);
   if ((vleft != null) && (vleft is Image) && (lbtn != null)) ((Image)vleft).Source = Tools.ColorFix + lbtn;
   if ((vright != null) && (vright is Image) && (rbtn != null)) ((Image)vright).Source = Tools.ColorFix + rbtn;
   if ((vcaption != null) && (vcaption is Label))
   {
    ((Label)vcaption).TextColor = Color.FromHex(Tools.ColorCaption);
    ((Label)vcaption).LineBreakMode = LineBreakMode.TailTruncation;
   }
   if (grid1 is TableView)
   {
    ((TableView)grid1).BackgroundColor = Color.FromHex(Tools.ColorScrl);
    if (grid1 is RTableView) ((RTableView)grid1).SetSeparatorColor(Tools.ColorSplit);
   }
   if (grid2 is TableView)
   {
    ((TableView)grid2).BackgroundColor = Color.FromHex(Tools.ColorScrl);
    if (grid2 is RTableView) ((RTableView)grid2).SetSeparatorColor(Tools.ColorSplit);
   }
   if (panel1 is AbsoluteLayout) ((AbsoluteLayout)panel1).BackgroundColor = Color.FromHex(Tools.ColorScrl);
   if (panel2 is AbsoluteLayout) ((AbsoluteLayout)panel2).BackgroundColor = Color.FromHex(Tools.ColorScrl);
  }

  /// <summary>
  /// Skips a token that looks like JSON or is blank. Without a main token it only marks the push
  /// token as pending, so a later call can send it.
  /// </summary>
  public static void SendPushToken()
  {
   if (Utils.JsonIs(Pushtoken)) return;
   if (String.IsNullOrWhiteSpace(Pushtoken)) return;
   if ((Maintoken == null) || (Maintoken == ""))
   {
    PushtokenNeedSend = true;
    return;
   }
   var dic = new Dictionary<string, object>();
   dic["InstanceId"] = Pushtoken;
   // Target code by platform. Huawei is excluded from the Android branch, so each device gets
   // exactly one of 2, 3 or 4.
   if (Tools.isAndroid && !Tools.isHuawei) dic["Target"] = 2;
   if (Tools.isIOS) dic["Target"] = 3;
   if (Tools.isHuawei) dic["Target"] = 4;
   string s = Common.Utils.JsonFromObject(dic, false);
   Utils.PostUrlContent(Tools.urlroot2 + "Profile/Notifications/Push", (string st) =>
   {
    var dicret = Common.Utils.DictFromString(st, "", "");
    // A "message" field in the reply is treated as a server-side refusal and only logged, so the
    // pending flag stays as it was.
    if (Tools.DicValueString(dicret, "message") != "")
    {
     Tools.ToLogString(Tools.DicValueString(dicret, "message"));
    }
    else
    {
     Tools.ToLogString("Push token передан");
     // On success the token is persisted in application properties and the pending flag is
     // cleared. A transport failure stores the error text and keeps the flag set.
     Application.Current.Properties["PushToken"] = Pushtoken;
     Application.Current.SavePropertiesAsync();
     PushtokenNeedSend = false;
    }
   }, (string st) =>
   {
    Tools.ToLogString("Ошибка передачи push токена: " + st);
    Application.Current.Properties["PushTokenError"] = st;
    Application.Current.SavePropertiesAsync();
    PushtokenNeedSend = true;
   }, s, Maintoken);
  }

  /// <summary>
  /// Records the new token and marks it pending. It is sent at once only if a main token object
  /// exists.
  /// </summary>
  public static void OnPushReady(string token)
  {
   Tools.ToLogString("GetToken:" + token);
   string oltoken = null;
   if (Application.Current.Properties.ContainsKey("PushToken")) oltoken = Application.Current.Properties["PushToken"].ToString();
   Pushtoken = token;
   PushtokenNeedSend = true;
   if (Maintoken != null) SendPushToken();
  }

  /// <summary>
  /// Outside Renlevex builds, the push type maps to a menu section number, and any unknown type
  /// maps to "sect0". All windows are closed back to the root, and after 2 seconds the section is
  /// clicked on whatever page is then current.
  /// </summary>
  private static void OpenPage(string tp)
  {
   if (!Tools.isRenlevex)
   {
    int page = 0;
    if (tp == "vin") page = 4;
    if (tp == "order") page = 7;
    if (tp == "basket") page = 8;
    if (tp == "balance") page = 11;

    PageToStart = 0;
    Page pg = Tools.CurrentPage();
    App.CloseWindow(pg, "root", true);
    Device.StartTimer(TimeSpan.FromSeconds(2), () =>
    {
     Page pg2 = Tools.CurrentPage();
     App.MainMenuClick((ContentPage)pg2, (AbsoluteLayout)((ContentPage)pg2).Content, "sect" + page.ToString(), "row");
     return false;
    });
    return;
   }

   // In Renlevex builds, basket, order and balance replace the main page with a new navigation
   // root. "vin" pushes a search page onto the current page's stack instead.
   if (tp == "basket")
   {
    TornevioBasket po = new TornevioBasket(1, null);
    Application.Current.MainPage = new NavigationPage(po);
   }
   if (tp == "order")
   {
    TornevioOrder po = new TornevioOrder(1, null);
    Application.Current.MainPage = new NavigationPage(po);
   }
   if (tp == "vin")
   {
    Page pg = Tools.CurrentPage();
    TornevioSearch po = new TornevioSearch(2, null);
    pg.Navigation.PushAsync(po);
   }
   if (tp == "balance")
   {
    TornevioProfil po = new TornevioProfil(2, null);
    Application.Current.MainPage = new NavigationPage(po);
   }
  }

  /// <summary>
  /// Ignored while no page is shown. A push without a url shows an info dialog whose OK opens the
  /// page for its type. A push with a url asks first and opens the link only on the positive
  /// answer, ignoring the type.
  /// </summary>
  public static void OnPush(Dictionary<string, object> d)
  {
   if (Tools.CurrentPage() != null)
   {
    string url = Tools.DicValueString(d, "url");
    string tp = Tools.DicValueString(d, "type");
    if (url == "")
    {
     Common.Tools.MessageDialog(MessageDialogType.Info, "Новое сообщение",
      Tools.DicValueString(d, "message"), "OK", "", (bool b) =>
     {
      OpenPage(tp);
     });
     return;
    }
    Common.Tools.MessageDialog(MessageDialogType.Question, "Новое сообщение",
         Tools.DicValueString(d, "message"), "Отменить", "Открыть ссылку", (bool b) =>
    {
     if (b)
     {
      PlatformApp.OpenUrl(url);
     }
    }
    );
   }
  }

  /// <summary>
  /// Finds the wList entry whose "page" equals pg.ToString(), then returns the child of the page's
  /// "main" layout whose Id matches. "main" is found by x:Name here, not by ClassId. Returns null
  /// when the list, entry, layout or child is missing.
  /// </summary>
  private static AbsoluteLayout IdGet(ContentPage pg)
  {
   if (wList == null) return null;
   string id = "";
   foreach (Dictionary<string, object> d in wList)
   {
    if (Tools.DicValueString(d, "page") == pg.ToString())
    {
     id = Tools.DicValueString(d, "id");
     break;
    }
   }
   if (id != "")
   {
    AbsoluteLayout main = pg.Content.FindByName<AbsoluteLayout>("main");
    if (main != null)
    {
     foreach (View v in main.Children)
     {
      if (v.Id.ToString() == id) return (AbsoluteLayout)v;
     }
    }
   }
   return null;
  }

  /// <summary>
  /// Removes only the first matching entry. Returning straight away also avoids changing the list
  /// while foreach is still enumerating it.
  /// </summary>
  private static void IdRemove(ContentPage pg)
  {
   if (wList == null) return;
   foreach (Dictionary<string, object> d in wList)
   {
    if (Tools.DicValueString(d, "page") == pg.ToString())
    {
     wList.Remove(d);
     return;
    }
   }
  }

  /// <summary>
  /// Clearing the old entry first keeps at most one entry per page key. Pages whose ToString()
  /// gives the same text share that entry.
  /// </summary>
  private static void IdAdd(ContentPage pg, string id)
  {
   IdRemove(pg);
   if (wList == null) wList = new List<Dictionary<string, object>>();
   Dictionary<string, object> d = new Dictionary<string, object>();
   d["page"] = pg.ToString();
   d["id"] = id;
   wList.Add(d);
  }
 }
}
