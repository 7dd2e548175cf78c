/*
 * Builds one list-row cell as an AbsoluteLayout from a dictionary of string options and returns
 * its full height through the out parameter. A first pass reads the options and measures text to
 * size the left image column, the middle text column, the right value column, the right button and
 * the next-arrow, then sums these into the content height. A second pass places every view at
 * coordinates derived from those same values, so the measuring and placing code for each element
 * must stay in step. The method also writes back into field (trimmed caption, checked taken from
 * radio, rightbutton, fon, fonradius). A transparent label laid over the whole cell carries field
 * as JSON and routes taps and long presses to the clc, del and other callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Common
{
	public partial class Tools {
		//===============================================================================================
		// панели и ячейки

		public static AbsoluteLayout ExCellSource2(string key, Dictionary<string, object> field, bool next, EventHandler clc, EventHandler del, EventHandler cnta, Action<object, string> other, out double height) {
			List<RCellObject> rt1 = new List<RCellObject>();
			List<RCellObject> rb = new List<RCellObject>();
			string ch = "check";
			// A radio value is copied into checked and switches the toggle image prefix, so the
			// check drawn near the end becomes radio_on.png or radio_off.png instead of
			// check_on.png or check_off.png; pic stays empty, so the names carry no further
			// prefix.
			if (DicValueString(field, "radio") != "") { field["checked"] = field["radio"]; ch = "radio"; }
			field["caption"] = DicValueString(field, "caption").Trim();
			field["detail"] = DicValueString(field, "detail").Trim();
			// Writes detail2 through detail8 back as strings; the row loop below reads caption,
			// detail and detail2 through detail7.
			for (int i = 2; i < 9; i++) { field["detail"+i]=DicValueString(field, "detail"+i).ToString(); }
			double fm = ToDouble(DicValueString(field,"leftmargin"));
			double rm = ToDouble(DicValueString(field,"rightmargin"));
			double tm = ToDouble(DicValueString(field,"topmargin"));
			double bm = ToDouble(DicValueString(field,"bottommargin"));
			string pic = "";
			// tyM is the inner horizontal padding of the content and tyY the vertical padding
			// added twice (top and bottom) around the measured height.
			double tyM = 10; //внешний отступ слева
			double tyY = 5; //внешний отступ сверху (если выше 0, то высота автоматически 0)
			// An explicit positive height removes the vertical padding, and a border value then
			// overrides tyY whatever height says.
			if (ToInt(DicValueString(field, "height")) > 0) { tyY = 0; };
			if (DicValueString(field, "border") != "") { tyY = ToDouble(DicValueString(field, "border")); }
			//новая модель фоновой подложки
			if (DicValueString(field, "chat1") != "") { field["fon"] = DicValueString(field, "chat1");
				// A chat1 bubble takes its colour from chat1, pushes the right margin in by 40 and
				// forces the left, top and bottom margins to tyM (still 10 here), with rounded
				// corners; chat2 mirrors this on the left.
				rm+=40; fm=tyM; tm=tyM; bm=tyM; field["fonradius"] = 10; }
			if (DicValueString(field, "chat2") != "") { field["fon"] = DicValueString(field, "chat2");
				fm+=40; rm=tyM; tm=tyM; bm=tyM; field["fonradius"] = 10; }
			// Any background adds 10 to both paddings, so a chat bubble ends up with margins of 10
			// and padding of 20.
			if (DicValueString(field, "fon") != "") { tyM += 10; tyY += 10; }

			double sofr = 0; //под картинку слева
			double sorr = 0; //под стрелочку далее
			double s = 0; //под кнопку справа
			// colw is the usable content width, e.g. Width 360 with no margins and tyM 10 gives
			// 340.
			double colw = Width-fm-rm-tyM*2-0;
			double colls = 0; 
			double coleh = 0; 
			double coll1 = 0; 
			double coll1h = 0;
			double coll2h = 0;
			double coll = 0;
			double tyT = 0;
			double av = 0; //под картинку внизу
			double topmarginwarning = 0;
			double sh = 0; //под статус
			double tyD = 0;

			// Remembered before imagesize can change, because the tap-to-enlarge overlay near the
			// end depends on it.
			bool isImage = DicValueString(field, "imagesize") != "";

			//высоты и ширины 1, вторые смещения

			double lab2y = 0;
			//маленькая кнопка справа
			if (DicValueString(field, "rightbuttonsmall") != "") {
				// A small right button reuses its image as rightbutton and fixes the button size
				// at 35.
				if (DicValueString(field, "rightbutton") == "") { field["rightbutton"]=DicValueString(field, "rightbuttonsmall"); }
				field["rightbuttonsize"]=35; 
			}
			//пункты с рейтингом
			if (DicValueString(field, "rating") != "") {
				tyT = 15;
			}
			//нижняя строка на всю ширину
			if (DicValueString(field, "downimage") != "") {
				av = 20;
			}


			//картинка или иконка
			if (DicValueString(field, "image") != "" || DicValueString(field, "iconcolor") != "" || DicValueString(field, "checked") != "" || DicValueString(field, "firstletter") != "") {
				// Any left image, icon, check or initial letter reserves a 30-wide square;
				// imagesize below overrides this.
				sofr = 30 ;
			}
			// Fractional sizes are taken from colw, e.g. colw 340 with "1/4" gives 85; any other
			// non-empty imagesize is parsed as a number.
			if (DicValueString(field, "imagesize") == "1/3") {
				sofr = colw / 3;
			}
			if (DicValueString(field, "imagesize") == "1/4") {
				sofr = colw / 4;
			}
			if (DicValueString(field, "imagesize") == "1/6") {
				sofr = colw / 6;
			}
			if (DicValueString(field, "imagesize") != "" && DicValueString(field, "imagesize") != "1/3" && DicValueString(field, "imagesize") != "1/4" && DicValueString(field, "imagesize") != "1/6") {
				sofr = ToDouble(DicValueString(field, "imagesize"));
			}
			//главная картинка, ширина на всю ячейку, высота - соотвествующая
			if (DicValueString(field, "mainimage") != "") {
				// The main image is a square above the content, full width by default; a
				// mainimagesize fraction on its own still reserves that square.
				topmarginwarning = colw; 
			}
			if (DicValueString(field, "mainimagesize") == "1/2") {
				topmarginwarning = colw / 2; 
			}
			if (DicValueString(field, "mainimagesize") == "1/3") {
				topmarginwarning = colw / 3; 
			}
			if (DicValueString(field, "mainimagesize") == "1/4") {
				topmarginwarning = colw / 4; 
			}
			if (DicValueString(field, "mainimagesize") == "1/6") {
				topmarginwarning = colw / 6; 
			}
			//картинка или иконка
			if (next || DicValueString(field, "rightimage") != "" || DicValueString(field, "nextimage") != "") {
				// The next-arrow column is 25 wide whenever next is true or a right or next image
				// is given.
				sorr = 25;
			}
			//кнопка справа
			if (DicValueString(field, "rightbutton") != "") {
				// Right button width defaults to 40 unless rightbuttonsize is set.
				s = 40;
				if (DicValueString(field, "rightbuttonsize") != "") {
					s = ToDouble(DicValueString(field, "rightbuttonsize"));
				}
			}
			//значок ошибки
			if (DicValueString(field, "warning") != "") {
				// A warning sets the button slot to 35 regardless of any right button, and the
				// warning icon is drawn in the same rectangle.
				s = 35;
			}

			// rightpartmargin acts as a minimum width for each right-column label.
			var rcm = ToDouble(DicValueString(field, "rightpartmargin"));
			//кнопка внизу
			if (DicValueString(field, "detailbutton") != "") {
				// The bottom detail button needs 35, or 45 on Android.
				tyD = 35;
				if (isAndroid) { tyD += 10; }
			}
			// Collects the right-column labels in order right, rightdetail, countlabel,
			// countbutton; colls ends as the widest and coleh as the sum of their heights.
			for (int i = 1; i <= 4; i++) {
				string key1="", color="";
				if (i == 1) { key1 = "right"; color = ColorRight; }
				if (i == 2) { key1 = "rightdetail"; color = ColorGrayText; }
				if (i == 3) { key1 = "countlabel"; }
				if (i == 4) { key1 = "countbutton"; }
				if (DicValueString(field, key1) != "") {
					RCellObject c1 = new RCellObject();
					c1.Key=key1;
					c1.Text=DicValueString(field, key1);
					// Count values get a fixed unit suffix appended before they are measured.
					if (key1 == "countlabel" || key1 == "countbutton") { c1.Text += " шт."; }
					c1.FontStyle = DicValueString(field, key1 + "style");
					c1.TextType = DicValueString(field, key1 + "texttype");
					c1.FontSize = FontSizeFromStyle(DicValueString(field, key1 + "style")); 
					c1.Color = DicValueString(field, key1+"color");
					if (c1.Color == "") {c1.Color = color;}
					// Each right label may take at most half of colw before wrapping.
					c1.Size = PlatformApp.StringSize(c1.Text, c1.FontStyle, c1.FontSize, colw / 2);
					// Platform adjustments: on Android the count button becomes 35 high and 30
					// wider, other items 5 wider; on iOS the count button is 25 high and 30 wider.
					if (isAndroid) { if (key1 == "countbutton") { c1.Size.Height = 35; c1.Size.Width+=30; } else { c1.Size.Width += 5; } }
					if (key1 == "countbutton" && isIOS) { c1.Size.Height = 25; c1.Size.Width+=30; }
					if (rcm > c1.Size.Width) { c1.Size.Width = rcm; }
					if (colls < c1.Size.Width) { colls = c1.Size.Width; }
					coleh += c1.Size.Height;

					rb.Add(c1);
				}
			}
			//кнопка, счетчик
			if (DicValueString(field, "rightbuttonbig") != "" || DicValueString(field, "rightcounter") != "") {
				// A big button or counter replaces the measured right-column size: colw 340 gives
				// 340/2.5-10 = 126, or the button text width plus 40; height becomes 40.
				colls = colw/2.5-10;
				if (DicValueString(field, "rightbuttonbig") != "") {
					Size csp = PlatformApp.StringSize(DicValueString(field, "rightbuttonbig"), "", FontSmall, 1000);
					colls = csp.Width +40;
				}
				coleh = 40;
			}
			//циферблат
			if (DicValueString(field, "switch") != "") {
				// A switch fixes the right column at 60 by 40, overriding both cases above.
				colls = 60;
				coleh = 40;
			}


			//высота левой остальных отступов
			coll = colw - colls - sofr - sorr - s - tyM;
			if (sofr>0) {coll-=5;}
			if (sorr>0) {coll-=5;}
			if (s>0) {coll-=5;} 
			if (colls>0) {coll-=5;} 
			// Text rows: i 0 is the caption in ColorText, i 1 is detail and i 2 to 7 are detail2
			// to detail7, all in grey unless a color key is set.
			for (int i = 0; i <= 7; i++) {
				string cr1 = ColorText;
				if (i > 0) { cr1 = ColorGrayText; }
				string key1 = "caption";
				if (i == 1) { key1 = "detail"; }
				if (i > 1) { key1 = "detail"+i; }
				if (DicValueString(field, key1) != "") {
					RCellObject c1 = new RCellObject();
					c1.Key=key1;
					c1.Text=DicValueString(field, key1);
					c1.FontStyle=DicValueString(field, key1+"style");
					c1.FontSize = FontSizeFromStyle(DicValueString(field, key1 + "style")); 
					c1.TextType=DicValueString(field, key1+"texttype");
					c1.Color=DicValueString(field, key1+"color");
					c1.Align=DicValueString(field, key1 + "align");
					if (c1.Color == "") {c1.Color = cr1;}
					string tsp = c1.Text;
					// HTML rows are measured on their tag-stripped text, while the label shows the
					// original.
					if (c1.TextType.ToLower() == "html") { tsp = TrimHtml(tsp); }
					c1.Size = PlatformApp.StringSize(tsp+"", c1.FontStyle, c1.FontSize, coll);
					// Every row is forced to the full middle width, so coll1 equals coll as soon
					// as any row exists.
					c1.Size.Width = coll;
					if (coll1 < c1.Size.Width) { coll1 = c1.Size.Width; }
					coll1h += c1.Size.Height;
					rt1.Add(c1);
				}
			}
			// The rating strip is counted here in the text-block height and again in the cell
			// height sum below.
			if (tyT > 0) {coll1h += tyT;}
			//доп массив подпунктов
			if (field.ContainsKey("subdetails") && field["subdetails"] != null) {
				// subdetails must hold a List of dictionaries, otherwise the cast throws. Rows
				// with an empty value are skipped; the key column width is the widest key, capped
				// at half of colw, and each row takes the taller of key and value plus 2.
				List<Dictionary<string, object>> subs = (List<Dictionary<string, object>>)field["subdetails"];
				double fs = FontSmall2; if (DicValueString(field, "subdetailfontsize") != "") { fs = ToDouble(DicValueString(field, "subdetailfontsize")); }
				double ww = 0;
				double ww2 = coll;
				foreach (Dictionary<string, object> fd1 in subs) {
					if (DicValueString(fd1,"value") == "") { continue; }
					Size p1 = PlatformApp.StringSize(DicValueString(fd1, "key"), "", fs, ww2);
					if (p1.Width > ww) { ww = p1.Width; }
				}
				if (ww > colw / 2) { ww = colw / 2; }
				foreach (Dictionary<string, object> fd1 in subs) {
					if (DicValueString(fd1,"value") == "") { continue; }
					Size p1 = PlatformApp.StringSize(DicValueString(fd1, "key"), "", fs, ww);
					Size p2 = PlatformApp.StringSize(DicValueString(fd1, "value"), "", fs, ww2-ww);
					if (p1.Height > p2.Height) {
						coll2h += p1.Height+2;
					}
					else {
						coll2h += p2.Height+2;
					}

				}
			}
			//доп статус
			if (DicValueString(field, "status") != "") {
				// The status pill is measured against the full content width and padded by 4.
				Size p1 = PlatformApp.StringSize(DicValueString(field, "status"), "", FontSmall, colw);
				sh = p1.Height + 4;
			}

			// Content height is the taller of the text block and the right column, plus every
			// extra strip below.
			height = coll1h;
			if (height < coleh) { height = coleh; };
			//высота
			height += coll2h;
			height += topmarginwarning;
			height += av;
			height += tyT;
			height += sh;
			height += tyD;
			// The cell is never shorter than the left image square.
			if (height < sofr) { height = sofr; };
			// Minimum content height is 50 minus both paddings, e.g. tyY 5 gives 40, so with
			// padding restored the cell is at least 50, or the given height.
			var mnr = 50-tyY*2; if (DicValueString(field, "height")!="") { mnr = ToDouble(DicValueString(field, "height"))-tyY*2; }
			if (height < mnr) { height = mnr; }

			double sr = 0;
			if (sorr > 0) { sr += 5; } 
			// The arrow square is vertically centred at the far right.
			Rectangle rplus = new Rectangle(Width-rm-tyM-sorr, tm + tyY+(height-sorr)/2, sorr, sorr); // стрелочка далее
			// The right button square sits left of the arrow, with a 5 gap when an arrow exists.
			Rectangle rdel = new Rectangle(Width-rm-tyM-sorr-s-sr, tm + tyY+(height-s)/2, s, s); // кнопка справа
			// ClassId carries the row key so the layout can be identified later.
			AbsoluteLayout al = new AbsoluteLayout { ClassId = key };
			al.BackgroundColor = Color.FromHex (ColorCell);
			if (DicValueString(field, "backgroundcolor") != "") { al.BackgroundColor = Color.FromHex(DicValueString(field, "backgroundcolor")); }
			// The background frame covers the content plus both paddings, starting at the left and
			// top margins.
			if (DicValueString(field, "fon") != "") {
				Frame f1 = new Frame();
				f1.HasShadow = false;
				f1.BackgroundColor = Color.FromHex(DicValueString(field, "fon"));
				if (DicValueString(field, "fonradius") != "") { f1.CornerRadius = (float)ToDouble(DicValueString(field, "fonradius")); }
				AbsoluteLayout.SetLayoutBounds(f1, new Rectangle(fm,tm,colw+tyM*2,height+tyY*2));
				al.Children.Add(f1);
			}

			//главная картинка
			double yimage = 0;
			// The main image square is centred horizontally at the top, offset by tyM rather than
			// tyY.
			if (topmarginwarning > 0) {
				yimage = tm+tyM;
				Image img = new Image();
				if (DicValueString(field, "mainimage") != "") { img.Source = (ImageSource)CorrectUrl(DicValueString(field, "mainimage"), true); }
				AbsoluteLayout.SetLayoutBounds(img, new Rectangle(fm+tyM+(colw-topmarginwarning)/2,yimage,topmarginwarning,topmarginwarning));
				al.Children.Add(img);
			}

			Rectangle rfon = new Rectangle(0,0,0,0);
			//колонка 1 - большая картинка
			if (sofr > 0) {
				// The left image is centred in the content height below the main image; start and
				// end alignment place it at the top or bottom of the content area.
				yimage = tm+tyY+(height-sofr)/2+topmarginwarning;
				if (DicValueString(field, "imagevalign") == "start") { yimage = tm+tyY; }
				if (DicValueString(field, "imagevalign") == "end") { yimage = tm+tyY+height-sofr; }
				rfon = new Rectangle(fm+tyM, yimage, sofr, sofr);
				//большая
				if (DicValueString(field, "imageframe") != "") {
					Frame f1 = new Frame();
					f1.HasShadow = false;
					f1.BorderColor = Color.White;
					f1.BackgroundColor = Color.White;
					f1.CornerRadius = 5;
					AbsoluteLayout.SetLayoutBounds(f1, rfon);
					al.Children.Add(f1);
				}
				// With a check present nothing is drawn here; the toggle image is placed in the
				// same rectangle near the end.
				if (DicValueString(field, "checked") == "") {
					if (DicValueString(field, "firstletter") != "") {
						RLabel lbl = new RLabel();
						lbl.FontSize = FontSizeFromStyle("BigBold"); 
						lbl.FontAttributes = FontAttributesFromStyle("BigBold"); 
						lbl.Text = DicValueString(field, "firstletter");
						lbl.TextColor = Color.FromHex(DicValueString(field, "firstlettercolor"));
						lbl.HorizontalTextAlignment = TextAlignment.Center;
						lbl.VerticalTextAlignment = TextAlignment.Center;
						AbsoluteLayout.SetLayoutBounds(lbl, rfon);
						al.Children.Add(lbl);
					}
					else {
						//большая
						Image img = new Image();
						if (DicValueString(field, "image") != "") { img.Source = (ImageSource)CorrectUrl(DicValueString(field, "image"), true); }
						if (DicValueString(field, "iconcolor") != "") { 
							// A coloured icon is generated at 128 by 128 and replaces any image
							// source only when bytes come back.
							var im = PlatformApp.IconToByte(1, new Dictionary<string, object>{ {"width", "128" }, {"height", "128" }, {"color", DicValueString(field, "iconcolor") } });
							if (im != null) {img.Source = ImageSource.FromStream(() => new MemoryStream(im)); }
							img.Aspect = Aspect.Fill;
						}
						AbsoluteLayout.SetLayoutBounds(img, rfon);
						al.Children.Add(img);
					}
				}
			}
			//колонка 2
			double cltq = fm+tyM+sofr; double colt = tm+tyY+topmarginwarning+(height-coll1h-coll2h-av-sh-tyD)/2;
			if (sofr > 0) {cltq += 5;}
			int i2 = 0;
			//кнопка, над заголовком, однострочный текст
			foreach (RCellObject c1 in rt1) {
				i2++;
				// After the first row the rating strip is slotted in: lab2y keeps its y and later
				// rows move down 15; with a single row lab2y stays 0.
				if (i2 == 2 && tyT > 0) {lab2y=colt; colt += tyT;}
				LPLabel lbl = ExLabelFromObject(c1);
				AbsoluteLayout.SetLayoutBounds(lbl, new Rectangle(cltq,colt,coll1, c1.Size.Height));
				al.Children.Add(lbl);

				// A strike style draws a 1-pixel grey line through the middle of the row.
				if (c1.FontStyle.ToLower().Contains("strike")) {
					AbsoluteLayout al1 = new AbsoluteLayout();
					al1.BackgroundColor = Color.FromHex(ColorGrayText);
					AbsoluteLayout.SetLayoutBounds(al1, new Rectangle(cltq, colt+c1.Size.Height/2, coll1, 1));
					al.Children.Add(al1);
				}
				colt += c1.Size.Height;
			}
			//колонка 3 - правая
			double cltw = Width-rm-sorr-s-colls-tyM;
			if (sorr > 0) {cltw -= 5;}
			if (s > 0) {cltw -= 5;}
			if (DicValueString(field, "rightdot") != "") {
				Image im = new Image();
				im.Source = DicValueString(field, "rightdot");
				// The right dot image spans the full cell height, 25 left of the right column.
				AbsoluteLayout.SetLayoutBounds(im, new Rectangle(cltw-25,tm,40,height+tyY*2));
				al.Children.Add(im);
			}
			// The right column is centred vertically unless rightvalign is start or end, compared
			// case-insensitively.
			colt = tm+tyY+topmarginwarning+(height-coleh-av-sh-tyD)/2; 
			if (DicValueString(field, "rightvalign").ToLower() == "start") { colt = tm+tyY+topmarginwarning; }
			if (DicValueString(field, "rightvalign").ToLower() == "end") { colt = tm+tyY+(height-coleh)+topmarginwarning; }
			foreach (RCellObject c1 in rb) {
				// The rectangle is stored so the count button can be created later, after the
				// overlay label, where it lies above the overlay.
				c1.Rect = new Rectangle(cltw, colt, colls, c1.Size.Height);
				if (c1.Key != "countbutton") {
					LPLabel lbl = ExLabelFromObject(c1);
					AbsoluteLayout.SetLayoutBounds(lbl, c1.Rect);
					lbl.HorizontalTextAlignment = TextAlignment.End;
					al.Children.Add(lbl);

					if (c1.FontStyle.ToLower().Contains("strike")) {
						AbsoluteLayout al1 = new AbsoluteLayout();
						al1.BackgroundColor = Color.Gray;
						AbsoluteLayout.SetLayoutBounds(al1, new Rectangle(cltw, colt+c1.Size.Height/2, colls, 1));
						al.Children.Add(al1);
					}
				}
				colt += c1.Size.Height;
			}
			//дополнительный массив пункта
			colt = tm+tyY+topmarginwarning+(height-coll1h-coll2h-av-sh-tyD)/2;
			colt += coll1h;
			cltq = sofr+tyM+fm;
			if (sofr > 0) {cltq += 5;}

			if (field.ContainsKey("subdetails") && field["subdetails"] != null) {
				double ww = 0;
				double ww2 = coll;
				List<Dictionary<string, object>> subs = (List<Dictionary<string, object>>)field["subdetails"];
				double fs = FontSmall2; if (DicValueString(field, "subdetailfontsize") != "") { fs = ToDouble(DicValueString(field, "subdetailfontsize")); }
				foreach (Dictionary<string, object> fd1 in subs) {
					if (DicValueString(fd1,"value") == "") { continue; }
					Size p1 = PlatformApp.StringSize(DicValueString(fd1, "key"), "", fs, ww2);
					if (p1.Width > ww) { ww = p1.Width; }
				}
				if (ww > colw / 2) { ww = colw / 2; }
				foreach (Dictionary<string, object> fd1 in subs) {
					if (DicValueString(fd1,"value") == "") { continue; }
					// Same key and value measurements as the first pass, so the placed rows match
					// the heights counted into coll2h.
					Size p1 = PlatformApp.StringSize(DicValueString(fd1, "key"), "", fs, ww);
					Size p2 = PlatformApp.StringSize(DicValueString(fd1, "value").Trim(), "", fs, ww2-ww);
					LPLabel av1 = new LPLabel();
					av1.FontSize = FontSmall2;
					av1.Text = DicValueString(fd1, "key");
					// Keys default to light grey and values to grey unless the subdetail colour
					// keys are set.
					av1.TextColor=Color.FromRgba(200,200,200,255); 
					if (DicValueString(field, "subdetailkeycolor") != "") { av1.TextColor = Color.FromHex(DicValueString(field, "subdetailkeycolor")); }
					AbsoluteLayout.SetLayoutBounds(av1, new Rectangle(cltq, colt, p1.Width+5, p1.Height+2));
					al.Children.Add(av1);

					LPLabel av2 = new LPLabel();
					av2.FontSize = FontSmall2;
					av2.Text = DicValueString(fd1, "value");
					av2.TextColor=Color.Gray; 
					if (DicValueString(field, "subdetailvaluecolor") != "") { av2.TextColor = Color.FromHex(DicValueString(field, "subdetailvaluecolor")); }
					// Values start 10 to the right of the shared key column width.
					AbsoluteLayout.SetLayoutBounds(av2, new Rectangle(cltq+ww+10.0, colt, p2.Width+5, p2.Height+2));
					al.Children.Add(av2);

					if (p1.Height > p2.Height) {
						colt += p1.Height+2;
					}
					else {
						colt += p2.Height+2;
					}
				}
			}

			//доп статус
			if (sh > 0) {
				// The status is drawn as a rounded frame with a centred label of the same size; a
				// pure white background is swapped for FAFAFA.
				Size p1 = PlatformApp.StringSize(DicValueString(field, "status"), "", FontSmall, colw);
				Frame gr = new Frame();
				gr.HasShadow = false;
				AbsoluteLayout.SetLayoutBounds(gr, new Rectangle(cltq, colt, p1.Width+10, p1.Height+4));
				gr.BackgroundColor=Color.FromHex(DicValueString(field, "statusbackground")); 
				if (DicValueString(field, "statusbackground").ToUpper() == "FFFFFF") { gr.BackgroundColor=Color.FromHex("FAFAFA"); }
				gr.CornerRadius=3; 
				al.Children.Add(gr);
				LPLabel av1 = ExCellLabel(DicValueString(field, "status"), "status", field, "000000");
				AbsoluteLayout.SetLayoutBounds(av1, new Rectangle(cltq, colt, p1.Width+10, p1.Height+4));
				av1.HorizontalTextAlignment = TextAlignment.Center;
				al.Children.Add(av1);
				colt += sh;
			}

			//массив с рейтингом
			if (tyT > 0) {
				// The rating is drawn in the slot reserved after the first text row.
				DrawRating(al, cltq, lab2y+1, DicValueString(field,"rating"), 13);
				colt += tyT;
			}

			// Keeps the y below all middle-column content, where the detail button is placed.
			double classno = colt;
			//картинка низ
			double bottomY = tm+tyY*2+height+bm+tyD;
			//нижняя картинка
			if (av > 0) {
				Image img = new Image();
				if (DicValueString(field, "downimage") != "") { img.Source = (ImageSource)CorrectUrl(DicValueString(field, "downimage"), true); }
				// The bottom image is a 20 by 20 square centred horizontally just above the bottom
				// margin.
				AbsoluteLayout.SetLayoutBounds(img, new Rectangle(fm+tyM+(colw-av)/2,bottomY-av-bm,av,av));
				al.Children.Add(img);
			}
			//дополнительная сплошная линия по низу
			if (DicValueString(field, "splitter") != "") {
				AbsoluteLayout al1 = new AbsoluteLayout();
				al1.BackgroundColor=Color.FromHex(ColorSplit);
				// The splitter is a half-pixel line across colw, or across the full width when its
				// value is long.
				AbsoluteLayout.SetLayoutBounds(al1, new Rectangle((Width-colw)/2,bottomY-1,colw,0.5));
				if (DicValueString(field, "splitter") == "long") {
					AbsoluteLayout.SetLayoutBounds(al1, new Rectangle(0,bottomY-1,Width,0.5));
				}
				al.Children.Add(al1);
			}

			// A transparent label covers the whole cell and stores field as JSON; the long-press
			// handler rebuilds its options from this text.
			LPLabel lyc = new LPLabel();
			lyc.BackgroundColor=Color.Transparent; 
			lyc.Text="";
			lyc.ClassId = Utils.JsonFromObject(field, false);
			AbsoluteLayout.SetLayoutBounds(lyc, new Rectangle(0,0,Width,bottomY));
			al.Children.Add(lyc);
			//долгое нажатие
			if ((DicValueString(field, "othercaption") != "" && other != null ||del != null && DicValueString(field, "rightbutton") == "") && isAndroid || DicValueString(field, "clipboard") != "") {
				//при долгом нажатии на строку
				lyc.LongPress = true;
				lyc.OnLongPress += async (sender) => {
					if (sender==null || sender.ClassId==null) { return; }
					try { string s1= sender.ClassId; }
					catch {
						if (sender==null) { ToEventBrinovo(new Dictionary<string, object> { { "type", "Exception" }, { "Error", "OnLongPress null sender" } }, null); }
						else { ToEventBrinovo(new Dictionary<string, object> { { "type", "Exception" }, { "Error", "OnLongPress sender NOT null" } }, null); }
					}
					// fld is the option set read back from the overlay label's JSON.
					Dictionary<string, object> fld = Utils.DictFromString(sender.ClassId); 
					// On iOS a long press only copies the clipboard text and shows a short notice.
					if(isIOS) {
						try {
							PlatformApp.ClipboardSet(DicValueString(fld, "clipboard"));
							if (gLayout==null) { return; }
							QuickInfo(gLayout, "qw_copy.png", "Скопировано");
						}
						catch {}
						return;
					}
					// The action sheet buttons depend on the handlers given; when copying is the
					// only action it runs directly without a sheet.
					List<string> btn = new List<string>();
					if (DicValueString(fld, "othercaption") != "" && other != null) {btn.Add(DicValueString(fld, "othercaption"));} 
					if (DicValueString(fld, "clipboard") != "") {btn.Add("Копировать");}
					if (del != null && DicValueString(fld, "rightbutton") == "") { btn.Add("Удалить"); }
					if (DicValueString(fld, "clipboard") != "" && btn.Count == 1) {
						PlatformApp.ClipboardSet(DicValueString(fld, "clipboard"));
						if (gLayout==null) { return; }
						QuickInfo(gLayout, "qw_copy.png", "Скопировано");
						return;
					}
					Page cid = CurrentPage();
					// The parent cell is highlighted while the sheet is open and then returned to
					// its background colour.
					var al1 = (AbsoluteLayout)sender.Parent;
					al1.BackgroundColor=Color.FromHex("b3ecff"); 
					string res = await cid.DisplayActionSheet("Действие над строкой", "Отменить", null, btn.ToArray());
					al1.BackgroundColor=Color.FromHex(ColorCell); 
					if (DicValueString(fld, "backgroundcolor") != "") { al1.BackgroundColor = Color.FromHex(DicValueString(fld, "backgroundcolor")); }
					if (res == null || res == "Отменить") {return;}
					if (res == "Копировать") { 
						PlatformApp.ClipboardSet(DicValueString(field, "clipboard"));
						if (gLayout==null) { return; }
						QuickInfo(gLayout, "qw_copy.png", "Скопировано");
					}
					// Delete receives a fresh label as sender whose ClassId is delkey, or the row
					// key when delkey is empty; other actions work the same with otherkey.
					if (res == "Удалить") {
						LPLabel ls2 = new LPLabel();
						ls2.ClassId = DicValueString(field, "delkey");
						if (ls2.ClassId == "") { ls2.ClassId = key; }
						del.Invoke(ls2, null);
					}
					if (res == DicValueString(fld, "othercaption")) {
						LPLabel ls2 = new LPLabel();
						ls2.ClassId = DicValueString(field, "otherkey");
						if (ls2.ClassId == "") { ls2.ClassId = key; }
						other.Invoke(ls2, "OTHERCAPTION");
					}
				};
			}
			// A normal tap anywhere on the overlay goes to clc.
			if (clc != null) {
				lyc.Tap = true;
				lyc.OnTap+=clc;
			}
			al.WidthRequest = Width;
			// Final height adds margins and paddings, e.g. content 40, tyY 5, tm and bm 0 gives
			// 50; the out height is replaced by this total.
			al.HeightRequest = tm+tyY*2+height+bm;
			height = al.HeightRequest; 
			// Count buttons are added after the overlay, using the rectangles stored while the
			// right column was laid out.
			foreach(RCellObject r2 in rb) {
				if (r2.Key == "countbutton") {
					Button fc = new Button();
					fc.Text = r2.Text;
					fc.BackgroundColor = Color.FromHex(ColorRight);
					fc.TextColor = Color.White;
					fc.Clicked += cnta;
					AbsoluteLayout.SetLayoutBounds(fc, r2.Rect);
					al.Children.Add(fc);
				}
			}
			//кнопка внизу
			if (tyD > 0) {
				// The detail button sits 5 below the middle column content and sends DETAIL to
				// other.
				Button fc = new Button();
				fc.Text = DicValueString(field, "detailbutton");
				fc.BackgroundColor = Color.FromHex(ColorRight);
				fc.TextColor = Color.White;
				fc.FontSize = FontSmall;
				fc.Clicked += (sender, e) => { if (other != null) { other.Invoke(sender, "DETAIL"); } };
				string fcp = DicValueString(field, "detailbutton");
				// On Android its width is measured on the upper-cased text, with a wider and
				// taller frame than on iOS.
				if (isAndroid) { fcp = fcp.ToUpper(); }
				var siz = PlatformApp.StringSize(fcp, "", fc.FontSize, 1000);
				if (isAndroid) { AbsoluteLayout.SetLayoutBounds(fc, new Rectangle(cltq, classno+5, siz.Width+30, 35)); }
				else { AbsoluteLayout.SetLayoutBounds(fc, new Rectangle(cltq, classno+5, siz.Width+20, 25)); }
				al.Children.Add(fc);
			}


			// Right controls use their own x without the tyM and 5-pixel offsets used for the
			// right labels, and their own vertical alignment.
			cltw = Width - rm - sorr - s - colls; //кнопка справа
			colt = tm+tyY+(height-coleh)/2+topmarginwarning;
			if (DicValueString(field, "rightvalign").ToLower() == "start") { colt = tm+tyY+topmarginwarning; }
			if (DicValueString(field, "rightvalign").ToLower() == "end") { colt = tm+tyY+(height-coleh)+topmarginwarning; }


			if (DicValueString(field, "rightbuttonbig") != "") {
				// Big button style defaults to GrayBlueSmall; only Blue, BlueSmall and GraySmall
				// change it.
				TornevioButtonType bb = TornevioButtonType.GrayBlueSmall;
				if (DicValueString(field, "rightbuttonbigstyle") == "Blue")  { bb = TornevioButtonType.Blue; }
				if (DicValueString(field, "rightbuttonbigstyle") == "BlueSmall")  { bb = TornevioButtonType.BlueSmall; }
				if (DicValueString(field, "rightbuttonbigstyle") == "GraySmall")  { bb = TornevioButtonType.GraySmall; }
				TornevioButton lbb = new TornevioButton(bb, DicValueString(field, "rightbuttonbig"), colls, (o,e)=>{ if (other != null) { other.Invoke(o, DicValueString(field, "rightbuttonbig")); } }, null, null, false);
				var rbp = new Rectangle(cltw, colt, colls, 50); 
				AbsoluteLayout.SetLayoutBounds(lbb, rbp);
				al.Children.Add(lbb);
			}
			if (DicValueString(field, "rightcounter") != "") {
				TornevioCount lbb = null;
				// lbb is declared first so the change callback can pass the counter itself to
				// other with the new value.
				lbb = new TornevioCount(ToInt(DicValueString(field, "rightcounter")), (v)=>{ if (other != null) { other.Invoke(lbb, v.ToString()); } }, ToInt(DicValueString(field, "rightcountermin")), ToInt(DicValueString(field, "rightcountermax")), ToInt(DicValueString(field, "rightcounterstep")));
				// The counter is right-aligned inside the right column using its own requested
				// width.
				var rbp = new Rectangle(cltw+colls-lbb.WidthRequest, colt, lbb.WidthRequest, 50); 
				AbsoluteLayout.SetLayoutBounds(lbb, rbp);
				al.Children.Add(lbb);
			}
			if (DicValueString(field, "switch") != "") {
				// Switch images come from the colour scheme prefix; toggling passes the whole cell
				// layout and the new state to other.
				RSwitch lbb = new RSwitch(ColorRenlevexScheme + "renlevex_switch_off.png", ColorRenlevexScheme + "renlevex_switch_on.png", ColorRenlevexScheme + "renlevex_switch_thumb.png", colls, 40);
				lbb.SetToggle(ToBoolean(DicValueString(field, "switch")));
				lbb.Toggled += (o, t) => { if (other != null) { other.Invoke(al, t.ToString()); } };
				var rbp = new Rectangle(cltw, colt-5, colls, 40); 
				AbsoluteLayout.SetLayoutBounds(lbb, rbp);
				al.Children.Add(lbb);
			}

			//кнопка справа
			if (DicValueString(field, "rightbutton") != "") {
				// The right button image sends RIGHTBUTTON to other when tapped.
				Image img = new Image();
				TapGestureRecognizer tap1 = new TapGestureRecognizer();
				tap1.Tapped += (sender, e) => { if (other != null) { other.Invoke(sender, "RIGHTBUTTON"); } };
				img.Source = (ImageSource)DicValueString(field, "rightbutton");
				img.GestureRecognizers.Add(tap1);
				AbsoluteLayout.SetLayoutBounds(img, rdel);
				img.IsVisible = true;
				al.Children.Add(img);
			}
			//следующий
			if (next) {
				// The next-arrow uses nextimage or next.png, cropped to fill its square.
				Image img = new Image();
				if (DicValueString(field, "nextimage") != "") { img.Source = (ImageSource)DicValueString(field, "nextimage"); }
				else { img.Source = (ImageSource)"next.png"; }
				AbsoluteLayout.SetLayoutBounds(img, rplus);
				img.IsVisible = true;
				img.Aspect = Aspect.AspectFill;
				al.Children.Add(img);
			}
			//большая картинка активная
			if (isImage) {
				// Only images whose resolved source starts with http, in any case, get a tap layer
				// that opens a popup with that address.
				string si = CorrectUrl(DicValueString(field, "image"), true);
				if (si.Substring(0, 4).ToLower() == "http") {
					LPLabel lyce = new LPLabel();
					lyce.ClassId=si;
					lyce.Tap = true;
					lyce.OnTap+=(sender, e)=>{ShowPopupImage(((LPLabel)sender).ClassId);};
					AbsoluteLayout.SetLayoutBounds(lyce, rfon);
					al.Children.Add(lyce);
				}
			}
			//галочка или радиотоггл
			if (DicValueString(field, "checked") != "") {
				Image img = new Image();
				if (System.Convert.ToBoolean(DicValueString(field, "checked"))) { img.Source = (ImageSource)(pic + ch + "_on.png"); }
				else { img.Source = (ImageSource)(pic + ch + "_off.png"); }
				AbsoluteLayout.SetLayoutBounds(img, rfon);
				TapGestureRecognizer tap1 = new TapGestureRecognizer();
				tap1.Tapped += (o, e) => {
					if (other != null) { other.Invoke(o, "CHECK"); } else { if (clc != null) { clc.Invoke(o, e); } }
				};
				img.GestureRecognizers.Add(tap1);
				al.Children.Add(img);
			}
			//значок ошибки, кнопка с методом
			if (ToInt(DicValueString(field, "warning")) > 0) {
				//иконка обвязки
				Image img = new Image();
				// A positive numeric warning draws an icon with its value as white text on top, in
				// the right button rectangle.
				img.Source = (ImageSource)"warning.png";
				AbsoluteLayout.SetLayoutBounds(img, rdel);
				al.Children.Add(img);
				//если метод, то сама "метка" в LPLabel (чтобы ловить событие), иначе в обычной метке
				LPLabel lbs = new LPLabel();
				// The label is disabled on iOS; elsewhere a tap sends WARNING to other when a
				// handler exists.
				lbs.IsEnabled = !isIOS;
				lbs.Text=DicValueString(field, "warning");
				lbs.TextColor=Color.White;
				lbs.FontSize = FontSmall;
				lbs.HorizontalTextAlignment=TextAlignment.Center;
				lbs.VerticalTextAlignment=TextAlignment.Center;
				AbsoluteLayout.SetLayoutBounds(lbs, rdel);
				if (other != null) {
					TapGestureRecognizer tap1 = new TapGestureRecognizer();
					tap1.Tapped += (o, e) => { other.Invoke(o, "WARNING"); };
					lbs.GestureRecognizers.Add(tap1);
				}
				al.Children.Add(lbs);
			}
			return al;
		}
	}
}
