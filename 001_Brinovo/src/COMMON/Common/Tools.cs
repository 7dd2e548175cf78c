/*
 * Builds Xamarin.Forms row views for table-style forms from a string-keyed settings dictionary.
 * EditCellSource lays out an AbsoluteLayout whose children depend on an integer flag. Flag 2 gives
 * four entries with separators. Flags 1, 3, 4 and 5 give one entry with an optional label or
 * prefix, side images, a speech button and a postfix, and flag 5 adds a rounded frame behind the
 * entry. Each entry created is appended to the shared Tools.EntryList under its key, and EditCell
 * and SearchCell wrap or recolor that layout. The other helpers turn style strings into fonts and
 * alignment, build labels, strip HTML tags and show an image popup over the current page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Common
{
	public partial class Tools
	{
		/// <summary>
		/// Returns the row and, through h, its height: 40 by default and 50 for flag 3 on Android.
		/// A flag outside 1 to 5 yields only the background and an optional splitter. rclc handles
		/// taps on the side images, change is hooked to TextChanged, and complete is hooked to
		/// Completed and is also called after a speech command.
		/// </summary>
		public static AbsoluteLayout EditCellSource (int flag, string key, Dictionary<string,object> dic, EventHandler rclc, EventHandler<TextChangedEventArgs> change, EventHandler complete, out double h)
		{
			AbsoluteLayout layout = new AbsoluteLayout ();
			layout.BackgroundColor = Color.FromHex (Tools.ColorCell);
			layout.ClassId = key;
			h = 40;
			if (flag == 2) {
				// Four equal columns with step (Width - 20) / 4 in integer math: for Width 320 the
				// entries start at x 10, 85, 160 and 235, each 67 wide.
				for (int i = 1; i <= 4; i++) {
					REntry e = new REntry ();
					e.FontSize = Tools.FontSmall;
					e.Border = false;
					e.TextColor = Color.FromHex (Tools.ColorText);
					if (i == 1) {
						e.Text = Tools.DicValueString (dic, "value1");
					}
					if (i == 2) {
						e.Text = Tools.DicValueString (dic, "value2");
					}
					if (i == 3) {
						e.Text = Tools.DicValueString (dic, "value3");
					}
					if (i == 4) {
						e.Text = Tools.DicValueString (dic, "value4");
					}
					e.TextColor = Color.FromHex (Tools.ColorText);
					// A non-empty textcolor entry overrides the default text colour for all four
					// entries.
					if (Tools.DicValueString (dic, "textcolor") != "") {
						e.TextColor = Color.FromHex (Tools.DicValueString (dic, "textcolor"));
					}
					if (change != null) {
						e.TextChanged += change;
					}
					AbsoluteLayout.SetLayoutBounds (e, new Xamarin.Forms.Rectangle ((i - 1) * ((Tools.Width - 20) / 4) + 10, (40 - Tools.EntryHeight) / 2, (Tools.Width - 50) / 4 - 0, Tools.EntryHeight));
					layout.Children.Add (e);
					// The four entries are registered as key1 to key4, so each one can be told
					// apart in EntryList.
					Tools.EntryAdd (key + i.ToString(), e);
				}
				// The three separators sit at x = i * step, which is 75, 150 and 225 for Width
				// 320, in the gaps between the entries.
				for (int i = 1; i <= 3; i++) {
					LPLabel e = new LPLabel ();
					e.Text = "|";
					e.TextColor = Color.FromHex (Tools.ColorText);
					e.TextColor = Color.Gray;
					e.FontSize = Tools.FontSmall;
					e.HorizontalTextAlignment = TextAlignment.Center;
					e.VerticalTextAlignment = TextAlignment.Center;
					AbsoluteLayout.SetLayoutBounds (e, new Xamarin.Forms.Rectangle (i * ((Tools.Width - 20) / 4), 3, 10, 35));
					layout.Children.Add (e);
				}
			}
			// EditCellHeight is the side length of the square side images: 40 normally, and
			// ImageSize for flag 5. For example, EntryHeight 36 gives 26.
			int ImageSize = EntryHeight - 10;
			int EditCellHeight = 40;
			if (flag == 5) {
				EditCellHeight = ImageSize;
			}
			if (flag == 5) {
				// The frame is centred vertically in h with height ImageSize, and its corner
				// radius is h / 2. It spans from lim (15, or 50 with a left image) to Width - rim,
				// so for Width 320 with only a left image it covers x 50 with width 270.
				Frame fr = new Frame ();
				fr.ClassId = "frame";
				fr.HasShadow = false;
				fr.CornerRadius = (int)(h / 2);
				fr.BorderColor = Color.FromHex ("20000000");
				fr.BackgroundColor = Color.FromHex ("20000000");
				int rim = 0, lim = 15;
				if (Tools.DicValueString (dic, "leftimage") != "") {
					lim = 50;
				}
				if (Tools.DicValueString (dic, "rightimage") != "") {
					rim = 50;
				}
				AbsoluteLayout.SetLayoutBounds (fr, new Rectangle (lim, (h - ImageSize) / 2, Tools.Width - lim - rim, ImageSize));
				layout.Children.Add(fr);
			}
			if (flag == 1 || flag == 3 || flag == 4 || flag == 5) {
				// lpadding and rpadding record the horizontal space used by the adornments on each
				// side. The entry is sized from them at the end, so every adornment must be added
				// before the entry bounds are set.
				int rpadding = 0, lpadding = 15;
				if (flag == 3 && Tools.isAndroid) {
					h = 50;
				}
				// One label shows either label or prefix. If both are given, the prefix text and
				// bounds replace the label, but lpadding has already moved to Width / 2, so the
				// prefix starts at the half-width point. A y of (h - 40) / 2 is 0 for h 40 and 5
				// for h 50.
				if (Tools.DicValueString (dic, "label") != "" || Tools.DicValueString (dic, "prefix") != "") {
					LPLabel la = new LPLabel ();
					la.FontSize = Tools.FontSmall;
					la.VerticalTextAlignment = TextAlignment.Center;
					la.TextColor = Color.FromHex (Tools.ColorText);
					if (Tools.DicValueString (dic, "label") != "") {
						la.Text = Tools.DicValueString (dic, "label");
						la.TextColor = Color.FromRgb (200, 200, 200);
						AbsoluteLayout.SetLayoutBounds (la, new Rectangle (lpadding, (h - 40) / 2, Tools.Width / 2 - lpadding, 40));
						lpadding = Tools.Width / 2;
					}
					if (Tools.DicValueString (dic, "prefix") != "") {
						la.Text = Tools.DicValueString (dic, "prefix");
						la.TextColor = Color.FromHex (Tools.ColorText);
						la.FontAttributes = FontAttributesFromStyle (Tools.DicValueString (dic, "prefixstyle"));
						la.FontSize = FontSizeFromStyle (Tools.DicValueString (dic, "prefixstyle"));
						// The measured prefix width plus 5 becomes both the label width and the
						// shift in lpadding. A 30-wide prefix moves the entry start from 15 to 50.
						Size s = PlatformApp.StringSize (Tools.DicValueString (dic, "prefix"), Tools.DicValueString (dic, "prefixstyle"), la.FontSize, 1000);
						AbsoluteLayout.SetLayoutBounds (la, new Rectangle (lpadding, (h - 40) / 2, s.Width + 5, 40));
						lpadding += (int)s.Width + 5;
					}
					layout.Children.Add (la);
				}
				if (Tools.DicValueString (dic, "rightimage") != "") {
					Image im = new Image ();
					im.ClassId = "rightimage";
					TapGestureRecognizer tgr = new TapGestureRecognizer ();
					tgr.Tapped += rclc;
					im.Source = Tools.DicValueString (dic, "rightimage");
					im.GestureRecognizers.Add (tgr);
					// Centres the image square inside the last 50 pixels. For Width 320 and size
					// 40, x is 275.
					AbsoluteLayout.SetLayoutBounds (im, new Rectangle (Tools.Width - 50 + (50 - EditCellHeight) / 2, (h - EditCellHeight) / 2, EditCellHeight, EditCellHeight));
					layout.Children.Add (im);
					rpadding = 50;
				}
				if (Tools.DicValueString (dic, "rightimage2") != "") {
					Image im = new Image ();
					im.ClassId = "rightimage2";
					TapGestureRecognizer tgr = new TapGestureRecognizer ();
					tgr.Tapped += rclc;
					im.Source = Tools.DicValueString (dic, "rightimage2");
					im.GestureRecognizers.Add (tgr);
					AbsoluteLayout.SetLayoutBounds (im, new Rectangle (Tools.Width - 90, (h - EditCellHeight) / 2, EditCellHeight, EditCellHeight));
					layout.Children.Add (im);
					if (Tools.DicValueString (dic, "rightimage2visible") != "") {
						im.IsVisible = ToBoolean (Tools.DicValueString (dic, "rightimage2visible"));
					}
					// rpadding is set to 90 here, not increased, whether or not a first right
					// image exists.
					rpadding = 90;
				}
				// The speech button appears only while SpeechRegim is 1. It is placed just left of
				// whatever rpadding already reserves, which is why it comes after the right
				// images, and it then reserves another 50.
				if (Tools.DicValueString (dic, "speech") != "" && Tools.SpeechRegim==1) {
					Image ImageR = new Image ();
					ImageR.ClassId = "SpeechBtn";
					TapGestureRecognizer tgr = new TapGestureRecognizer ();
					tgr.Tapped += (o, ev) => {
						// In mode 2 a tap cancels recognition. Otherwise it opens the popup, swaps
						// the icon and starts recognition on this row's layout.
						if (Tools.SpeechRegim == 2) {
							Tools.OnSpeech ("Отменить", false);
						} else {
							Tools.SpeechPopup (true);
							ImageR.Source = "text_speechoff.png";
							ImageR.ClassId = "SpeechBtn";
							Tools.SpeechStart ((AbsoluteLayout)((Image)o).Parent, (st) => {
								ImageR.Source = "text_speech.png";
								// When the recognised text is one of the listed command words,
								// complete is called with the row's entry. For flag 5 the entry is
								// found by key, because its ClassId is changed from "Entry" to key
								// after it is registered.
								if (st == "добавить" || st == "искать" || st == "найти" || st == "найди" || st == "ищи") {
									complete?.Invoke((Entry)Utils.FindByClassName ((AbsoluteLayout)((Image)o).Parent, flag == 5 ? key : "Entry"), null);
								}
							});
						}
					};
					ImageR.Source = "text_speech.png";
					ImageR.GestureRecognizers.Add (tgr);
					AbsoluteLayout.SetLayoutBounds (ImageR, new Rectangle (Tools.Width - rpadding - EditCellHeight, (h - EditCellHeight) / 2, EditCellHeight, EditCellHeight));
					layout.Children.Add (ImageR);
					rpadding += 50;
				}
				if (Tools.DicValueString (dic, "leftimage") != "") {
					Image im = new Image ();
					im.ClassId = "leftimage";
					TapGestureRecognizer tgr = new TapGestureRecognizer ();
					tgr.Tapped += rclc;
					im.Source = Tools.DicValueString (dic, "leftimage");
					im.GestureRecognizers.Add (tgr);
					AbsoluteLayout.SetLayoutBounds (im, new Rectangle (10, (h - EditCellHeight) / 2, EditCellHeight, EditCellHeight));
					layout.Children.Add (im);
					// A left image sets lpadding to 50, whatever width the label or prefix code
					// computed before it.
					lpadding = 50;
				}
				REntry ent = new REntry ();
				ent.Border = false;
				ent.ClassId = "Entry";
				ent.Text = Tools.DicValueString (dic, "value");
				ent.TextColor = Color.FromHex (Tools.ColorText);
				ent.BackgroundColor = Color.FromHex (Tools.ColorCell);
				ent.FontAttributes = FontAttributesFromStyle (Tools.DicValueString (dic, "textstyle"));
				ent.TextColor = Color.FromHex (Tools.ColorText);
				ent.Placeholder = Tools.DicValueString (dic, "placeholder");
				ent.PlaceholderColor = Color.Gray;
				// The keyboard value "UPPER" turns on Uppercase, while phone, email and number
				// choose a keyboard type; any other value keeps the default keyboard.
				ent.Uppercase = Tools.DicValueString (dic, "keyboard") == "UPPER";
				if (Tools.DicValueString (dic, "keyboard") == "phone") {
					ent.Keyboard = Keyboard.Telephone;
				}
				if (Tools.DicValueString (dic, "keyboard") == "email") {
					ent.Keyboard = Keyboard.Email;
				}
				if (Tools.DicValueString (dic, "keyboard") == "number") {
					ent.Keyboard = Keyboard.Numeric;
				}
				if (Tools.DicValueString (dic, "textcolor") != "") {
					ent.TextColor = Color.FromHex (Tools.DicValueString (dic, "textcolor"));
				}
				if (Tools.DicValueString (dic, "textalign") == "right") {
					ent.HorizontalTextAlignment = TextAlignment.End;
				}
				if (Tools.DicValueString (dic, "textalign") == "center") {
					ent.HorizontalTextAlignment = TextAlignment.Center;
				}

				// The size comes from textstyle, so "bigbold" gives the medium size, and the
				// attributes line above makes it Bold.
				ent.FontSize = Tools.FontSizeFromStyle (Tools.DicValueString (dic, "textstyle"));
				int eh2 = 0;
				// On Android the entry is moved 2 pixels lower.
				if (Tools.isAndroid) {
					eh2 = 2;
				}
					// The default width is Width - 15 - rpadding - lpadding. For Width 320 with
					// lpadding 15 and one right image, this is 240.
					AbsoluteLayout.SetLayoutBounds (ent, new Rectangle (lpadding, (40 - Tools.EntryHeight) / 2 + eh2, Tools.Width - 15 - rpadding - lpadding, Tools.EntryHeight));
					if (flag == 3) {
						ent.FontSize = Tools.FontLarge;
						ent.FontAttributes = FontAttributes.Bold;
						if (Tools.isAndroid) {
							// On Android a flag 3 entry fills the whole 50-high row instead of
							// being centred in 40.
							AbsoluteLayout.SetLayoutBounds (ent, new Rectangle (lpadding, 0, Tools.Width - 15 - rpadding - lpadding, h));
						}
					}
					if (flag == 4) {
						ent.FontAttributes = FontAttributes.Bold;
					}
				if (flag == 5) {
					ent.BackgroundColor = Color.FromHex ("00FFFFFF");
					// The entry is shifted right by ImageSize / 2 inside the frame and centred in
					// h. Its background is made transparent so the frame colour shows through.
					AbsoluteLayout.SetLayoutBounds (ent, new Rectangle (lpadding + ImageSize / 2, (h - Tools.EntryHeight) / 2 + eh2, Tools.Width - rpadding - lpadding - ImageSize / 2, Tools.EntryHeight));
				}
				if (change != null) {
					// The wrapper first places the postfix label just after the typed text, at
					// lpadding + text width + 10, or hides it when the text is empty, and then
					// forwards the event to change. Without a change handler the postfix label
					// never becomes visible.
					ent.TextChanged += (sender, e) => {
						Label l = (Label)Utils.FindByClassName (layout, "postfixlabel");
						if (l != null) {
							if (ent.Text != null && ent.Text != "") {
								l.IsVisible = true;
								Size s = PlatformApp.StringSize (ent.Text, "", Tools.FontSmall, 1000);
								Size s2 = PlatformApp.StringSize (Tools.DicValueString (dic, "postfix"), "", Tools.FontSmall, 1000);
								AbsoluteLayout.SetLayoutBounds (l, new Rectangle (lpadding + s.Width + 10, 0, s2.Width, 40));
							} else {
								l.IsVisible = false;
							}
						}
						change.Invoke (sender, e);
					};
				}
				if (complete != null) {
					ent.Completed += complete;
				}
				layout.Children.Add (ent);
				if (Tools.DicValueString (dic, "postfix") != "") {
					// The postfix label starts hidden and without bounds; it is positioned only by
					// the TextChanged wrapper above.
					LPLabel l = new LPLabel ();
					l.FontSize = Tools.FontSmall;
					l.VerticalTextAlignment = TextAlignment.Center;
					l.Text = Tools.DicValueString (dic, "postfix");
					l.TextColor = Color.Gray;
					l.ClassId = "postfixlabel";
					l.IsVisible = false;
					layout.Children.Add (l);
				}
				// The entry is registered under the plain key. For flag 5 its ClassId becomes key
				// as well, so lookups by "Entry" will not find it in a search cell.
				Tools.EntryAdd (key, ent);
				if (flag == 5) {
					ent.ClassId = key;
				}
			}
			if (Tools.DicValueString (dic, "splitter") != "") {
				AbsoluteLayout line = new AbsoluteLayout ();
				line.BackgroundColor = Color.FromHex (Tools.ColorSplit);
				AbsoluteLayout.SetLayoutBounds (line, new Rectangle ((float)Tools.Width / 10, h - 1, Tools.Width - (float)Tools.Width / 10 * 2, 0.5));
				if (Tools.DicValueString (dic, "splitter") == "long") {
					AbsoluteLayout.SetLayoutBounds (line, new Rectangle (0, h - 1, Tools.Width, 0.5));
				}
				layout.Children.Add (line);
			}
			return layout;
		}

		/// <summary>
		/// Creates the shared list on first use and appends a key and entry pair. Keys are not
		/// checked, so rebuilding a row adds another pair with the same key.
		/// </summary>
		public static void EntryAdd (string key, Object ent)
		{
			if (Tools.EntryList == null) {
				Tools.EntryList = new List<Dictionary<string, Object>> ();
			}
			Tools.EntryList.Add (new Dictionary<string, object> { { "key", key}, { "entry", ent } });
		}

		/// <summary>
		/// The substring checks ignore case and run in order; "exlarge" is tested before "large"
		/// because it contains "large". An empty style gives the small size, and st must not be
		/// null. isRenlevex switches to the lFont sizes.
		/// </summary>
		public static double FontSizeFromStyle (string st)
		{
			if (isRenlevex) {
				if (st.ToLower ().Contains ("exlarge")) {
					return lFontLarge * 1.2;
				}
				if (st.ToLower ().Contains ("large")) {
					return lFontLarge;
				}
				if (st.ToLower ().Contains ("big") || st.ToLower ().Contains ("middle")) {
					return lFontMedium;
				}
				return lFontSmall;
			} else {
				if (st.ToLower ().Contains ("exlarge")) {
					return Tools.FontLarge * 1.2;
				}
				if (st.ToLower ().Contains ("large")) {
					return Tools.FontLarge;
				}
				if (st.ToLower ().Contains ("big") || st.ToLower ().Contains ("middle")) {
					return Tools.FontMedium;
				}
				return Tools.FontSmall;
			}
		}

		/// <summary>
		/// Only an exact match of "center" or "end", in any case, changes the result; any other
		/// value gives Start.
		/// </summary>
		public static TextAlignment TextAlignmentFromString (string st)
		{
			TextAlignment ta = TextAlignment.Start;
			if (st.ToLower () == "center") {
				ta = TextAlignment.Center;
			}
			if (st.ToLower () == "end") {
				ta = TextAlignment.End;
			}
			return ta;
		}

		/// <summary>
		/// Bold is tested first, so a style such as "bolditalic" gives only Bold.
		/// </summary>
		public static FontAttributes FontAttributesFromStyle (string st)
		{
			if (st.ToLower ().Contains ("bold")) {
				return FontAttributes.Bold;
			}
			if (st.ToLower ().Contains ("italic")) {
				return FontAttributes.Italic;
			}
			return FontAttributes.None;
		}

		public static ViewCell EditCell (int flag, string key, Dictionary<string,object>dic, EventHandler rclc = null, EventHandler<TextChangedEventArgs> change = null, EventHandler complete = null)
		{
			double h = 0;
			AbsoluteLayout layout = Tools.EditCellSource (flag, key, dic, rclc, change, complete, out h);
			if (Tools.isAndroid) {
				RLabel lab = new RLabel ();
				lab.BackgroundColor = Color.LightGray;
				AbsoluteLayout.SetLayoutBounds (lab, new Rectangle (0, h + 4, Tools.Width, 0.5));
				layout.Children.Add (lab);
			}
			ViewCell vc = new ViewCell () {
				View = layout
			};
			vc.Height = h;
			return vc;
		}

		/// <summary>
		/// Builds a flag 5 row, discards its height and replaces the background with the given hex
		/// colour.
		/// </summary>
		public static AbsoluteLayout SearchCell (string key, Dictionary<string,object> dic, EventHandler rclc, EventHandler<TextChangedEventArgs> change, EventHandler complete, string colorbackground)
		{
			double height;
			AbsoluteLayout layout = Tools.EditCellSource (5, key, dic, rclc, change, complete, out height);
			layout.BackgroundColor = Color.FromHex(colorbackground);
			return layout;
		}

		/// <summary>
		/// Makes a 15-high spacer row. Flag 1 colours the strip like the scroll background, flag 2
		/// like a cell, and any other flag leaves the label's own background.
		/// </summary>
		public static ViewCell EmptyCell (int flag)
		{
			AbsoluteLayout al = new AbsoluteLayout ();
			al.BackgroundColor = Color.FromHex (Tools.ColorScrl);
			RLabel l = new RLabel();
			if (flag == 1) {
				l.BackgroundColor = Color.FromHex (Tools.ColorScrl);
			}
			if (flag == 2) {
				l.BackgroundColor = Color.FromHex (Tools.ColorCell);
			}
			AbsoluteLayout.SetLayoutBounds (l, new Rectangle (0, 0, Tools.Width, 15));
			al.Children.Add (l);
			ViewCell vc = new ViewCell ();
			vc.Height = 15;
			vc.View = al;
			return vc;
		}

		/// <summary>
		/// Passes the caption with style "bigbold", which FontSizeFromStyle and
		/// FontAttributesFromStyle map to the medium size and Bold.
		/// </summary>
		public static ViewCell HeaderCell (string caption)
		{
			return ExCell ("header", new Dictionary<string, object> { {"caption", caption}, {"captionstyle", "bigbold"} }, false, null, null, null, null);
		}

		/// <summary>
		/// Rewrites the field settings according to flag before they are used. Flag 9 replaces the
		/// caller's dictionary through ref, so its earlier contents are dropped. Flag 8 copies
		/// image into mainimage and removes image. Flags 3 and 5 set image size and style entries.
		/// </summary>
		public static void ExCellConvert (int flag, ref Dictionary<string, object> field)
		{
			if (flag == 9) {
				field = new Dictionary<string, object> ();
				field["detail"] = "Загрузить еще";
				field["detailalign"] = "center";
				field["downimage"] = "down2.png";
			}
			if (flag == 8) {
				field ["mainimage"] = DicValueString (field, "image");
				if (field.ContainsKey ("image")) {
					field.Remove ("image");
				}
			}
			if (flag == 3) {
				field["imagesize"] = "1/3";
				field["captionstyle"] = "BigBold";
			}
			if (flag == 5) {
				field["imagesize"] = "80";
				field["imageframe"] = true;
			}
		}

		/// <summary>
		/// The style keys are built from key: with key "caption" it reads captionstyle,
		/// captiontexttype and captioncolor. The label is disabled on iOS.
		/// </summary>
		public static LPLabel ExCellLabel (string cap, string key, Dictionary<string,object> field, string color)
		{
			LPLabel la = new LPLabel ();
			la.IsEnabled = !isIOS;
			la.Text = cap;
			la.FontAttributes = Tools.FontAttributesFromStyle (Tools.DicValueString (field, key + "style"));
			la.FontSize = Tools.FontSizeFromStyle (Tools.DicValueString (field, key + "style"));
			la.TextColor = Color.FromHex (color);
			if (Tools.DicValueString (field, key + "texttype").ToLower () == "html") {
				la.TextType = TextType.Html;
			}
			if (Tools.DicValueString (field, key + "color") != "") {
				la.TextColor = Color.FromHex (Tools.DicValueString (field, key + "color"));
			}
			la.VerticalTextAlignment = TextAlignment.Center;
			return la;
		}

		/// <summary>
		/// Builds the same kind of label from the object's properties. Align may be null, but
		/// TextType and Color are used directly.
		/// </summary>
		public static LPLabel ExLabelFromObject (RCellObject o)
		{
			LPLabel la = new LPLabel ();
			la.IsEnabled = !isIOS;
			la.Text = o.Text;
			la.FontAttributes = Tools.FontAttributesFromStyle (o.FontStyle);
			la.FontSize = o.FontSize;
			la.TextColor = Color.FromHex (Tools.ColorText);
			if (o.TextType.ToLower () == "html") {
				la.TextType = TextType.Html;
			}
			if (o.Color != "") {
				la.TextColor = Color.FromHex (o.Color);
			}
			if (o.Align != null && o.Align.ToLower () == "center") {
				la.HorizontalTextAlignment = TextAlignment.Center;
			}
			if (o.Align != null && o.Align.ToLower () == "right") {
				la.HorizontalTextAlignment = TextAlignment.End;
			}
			la.VerticalTextAlignment = TextAlignment.Center;
			return la;
		}

		/// <summary>
		/// Drops every character from a '&lt;' up to and including the next '&gt;'. The '&gt;'
		/// itself is skipped because the flag is reset only after the append check, so
		/// "a&lt;b&gt;c&lt;/b&gt;" gives "ac". An unclosed '&lt;' drops the rest of the string.
		/// </summary>
		public static string TrimHtml(string st)
		{
			string ret = "";
			bool bChar = true;
			for (int i = 1; i <= st.Length; i++) {
				if (st [i-1] == '<') {
					bChar = false;
				}
				if (bChar){
					ret += st [i-1];
				}
				if (st [i-1] == '>') { 
					bChar = true;
				}
			}
			return ret;
		}

		/// <summary>
		/// Does nothing for an empty source, when there is no current page, or when a popup is
		/// already open. The page content must be an AbsoluteLayout for the cast to work.
		/// </summary>
		public static void ShowPopupImage (string st)
		{
			if ((st == null) || (st == ""))
				return;
			ContentPage vc = (ContentPage)CurrentPage ();
			if ((vc is null))
				return;
			AbsoluteLayout main = (AbsoluteLayout)vc.Content;
			if ((Utils.FindByClassName (main, "popupback") != null))
				return;
			AbsoluteLayout al = new AbsoluteLayout ();
			al.Opacity = 1;
			al.BackgroundColor = Color.FromRgba (0, 0, 0, 60);
			al.ClassId = "popupback";
			AbsoluteLayout.SetLayoutBounds (al, new Rectangle (0, 0, Width, Height));
			Frame fr = new Frame ();
			fr.BackgroundColor = Color.White;
			fr.BorderColor = Color.FromHex ("AAAAAA");
			// The white frame is Width - 40 wide and Width + 15 tall, centred vertically; the
			// image inside it is a square of side Width - 60.
			AbsoluteLayout.SetLayoutBounds (fr, new Rectangle (20, (Height - Width - 20) / 2, Width - 40, Width + 15));
			al.Children.Add (fr);
			Image im2 = new Image ();
			im2.Source = st;
			AbsoluteLayout.SetLayoutBounds (im2, new Rectangle (30, (Height - Width - 15) / 2 + 60, Width - 60, Width - 60));
			al.Children.Add (im2);
			TapGestureRecognizer tgr = new TapGestureRecognizer ();
			// The close tap uses the page captured when the popup opened and removes the overlay
			// found by its ClassId.
			tgr.Tapped += delegate(object sender, EventArgs e) {
				if ((ContentPage)CurrentPage () == null)
					return;
				AbsoluteLayout m = (AbsoluteLayout)vc.Content;
				View vf = Utils.FindByClassName (m, "popupback");
				if ((vf == null))
					return;
				m.Children.Remove (vf);
			};
			Image im = new Image ();
			im.Source = "b_cap_close.png";
			AbsoluteLayout.SetLayoutBounds (im, new Rectangle (Width - 65, (Height - Width - 15) / 2 + 10, 35, 35));
			im.GestureRecognizers.Add (tgr);
			al.Children.Add (im);
			main.Children.Add (al);
		}

		/// <summary>
		/// Passes every argument unchanged to ExCellSource2 and returns its layout and height.
		/// </summary>
		public static AbsoluteLayout ExCellSource (string key, Dictionary<string, object> field, bool next, EventHandler clc, EventHandler del, EventHandler cnta, System.Action<object,string> other, out double height)
		{
			return Tools.ExCellSource2 (key, field, next, clc, del, cnta, other, out height);
		}
	}
}
