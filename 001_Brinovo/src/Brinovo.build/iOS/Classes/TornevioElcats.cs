/*
 * Drives three screens of a parts catalogue on one page: a collapsible tree of catalogue nodes
 * with a text filter, a list of unit pictures for a chosen node, and a zoomable unit drawing with
 * tappable part markers. CatalogStart loads the tree rows into gList, and OnTimer later rebuilds
 * the table when the filter text changes. ElementStart and ImageStart each fetch JSON from the
 * server and call back through gAction when the user picks an item. In the drawing, pan and pinch
 * gestures move or scale gimage, and each move calls ImageUpdateMap so the marker frames on gpad
 * follow the picture. gList, gDic and gPage are reused by whichever screen was started last.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Common;

namespace Brinovo
{
	class TornevioElcats
	{
		/// <summary>
		/// Callback from the constructor, given the row or item the user picked in any of the three
		/// screens.
		/// </summary>
		private Action<Dictionary<string, object>> gAction;
		/// <summary>
		/// Tree rows in catalogue mode, or the part rows of the drawing after ImageStart.
		/// </summary>
		private List<Dictionary<string, object>> gList;
		/// <summary>
		/// Marker rectangles of the drawing, each with pnc, flag and x1/y1/x2/y2 in natural image
		/// pixels.
		/// </summary>
		private List<Dictionary<string, object>> pList;
		/// <summary>
		/// Holds sourceid in catalogue mode, or a copy of the caller's dictionary in element and
		/// image mode.
		/// </summary>
		private Dictionary<string, object> gDic;
		private TornevioTableView gScrl;
		/// <summary>
		/// gFilter is the live search text set by the edit box, and oFilter is the value OnTimer
		/// last applied.
		/// </summary>
		private string gFilter;
		private string oFilter;
		ContentPage gPage;
		Xamarin.Forms.Image gimage;
		Xamarin.Forms.AbsoluteLayout gpad;
		/// <summary>
		/// Natural pixel size of the downloaded drawing, used to map marker coordinates onto the
		/// shown picture.
		/// </summary>
		Size gMapSize;
		/// <summary>
		/// Image position when a pan starts; pan offsets are added to it.
		/// </summary>
		Point gpoint;
		/// <summary>
		/// Key "pnc|flag" of the marker currently shown as selected, or null.
		/// </summary>
		string gActivePoint = null;
		/// <summary>
		/// Set when a pan starts or a marker is tapped, so the first pan update can decide whether
		/// scrolling is allowed.
		/// </summary>
		bool gwastouchetd = false;
		bool gcanscroll = false;
		//===============================
		public TornevioElcats(Action<Dictionary<string, object>> fin)
		{
			gAction = fin;
			gDic = new Dictionary<string, object>();
		}
		//===============================
		public void CatalogStart(ContentPage page, TornevioTableView scrl, string st)
		{
			// Removes any filter button or search box from an earlier call so repeated starts do
			// not stack them.
			gPage = page;
			gScrl = scrl;

			var lay = (AbsoluteLayout)page.Content;

			var fb = Utils.FindByClassName(lay, "filterButton");
			if (fb != null) lay.Children.Remove(fb);

			var ed = (TornevioEdit)Utils.FindByClassName(lay, "searchEdit");
			if (ed != null) lay.Children.Remove(ed);

			ed = new TornevioEdit(TornevioEditType.EditWithClose, null, null, Tools.Width - 20, delegate (int i, string s, TornevioEdit o)
			{
				// The close button reports "Button"; it clears the text, and the filter is taken
				// from the box either way and applied by the next OnTimer.
				if (s == "Button")
				{
					o.Edit1.Text = "";
				}
				gFilter = o.Edit1.Text;
				return;
			});
			ed.ClassId = "searchEdit";
			ed.Edit1.Placeholder = "Название детали";
			lay.Children.Add(ed);
			// The edit sits 50 points below TopGrid, and the table fills the space from 5 points
			// under the edit down to the bottom tab bar.
			AbsoluteLayout.SetLayoutBounds(ed,
				new Rectangle(10, Tools.TopGrid + 50, ed.WidthRequest, ed.HeightRequest));
			AbsoluteLayout.SetLayoutBounds(scrl,
				new Rectangle(0, Tools.TopGrid + 50 + ed.HeightRequest + 5, Tools.Width, Tools.Height - App.BottomTabBar - Tools.TopGrid - (50 + ed.HeightRequest + 5)));
			//---------------------------------
			gScrl = scrl;
			gList = Utils.DatasetFromString(st);
			if (gList != null && gList.Count > 0)
			{
				// The source id is read from the first row only.
				gDic["sourceid"] = Tools.DicValueString(gList[0], "srcId");
			}
			
			// Marks a row as having children when any row names its nodeid as parentnodeid; for
			// example rows with parentnodeid "7" make node "7" expandable. "0" is the root marker
			// and is never collected.
			var parents = new List<string>();
			foreach (var dic in gList)
			{
				var pnc = Tools.DicValueString(dic, "parentnodeid");
				if (pnc != "0" && parents.IndexOf(pnc) < 0) parents.Add(pnc);
			}
			foreach (var dic in gList)
			{
				var nnc = Tools.DicValueString(dic, "nodeid");
				dic["childrens"] = parents.IndexOf(nnc) >= 0;
			}
			// First draw without a filter.
			CatalogUpdate(page, scrl,null);
		}
		//===============================
		public void OnTimer()
		{
			// Polled from outside; does nothing until CatalogStart has loaded rows.
			if (gList == null) return;
			// Treats an empty box as null so clearing the text counts as "no filter" in the
			// comparisons below.
			if (gFilter != null && gFilter.Length == 0) gFilter = null;
			if (gFilter != oFilter)
			{
				// Starting a filter expands every parent so matches deep in the tree become
				// visible; clearing it collapses them all again.
				if (gFilter != null && oFilter == null)
				{
					foreach (var dic in gList)
					{
						if (Tools.DicValueBoolean(dic, "childrens")) dic["expanded"] = true;
					}
				}
				if (gFilter == null && oFilter != null)
				{
					foreach (var dic in gList)
					{
						if (Tools.DicValueBoolean(dic, "childrens")) dic["expanded"] = false;
					}
				}
				CatalogUpdate(gPage, gScrl, gFilter);
			}
			oFilter = gFilter;
		}
		//===============================
		private void CatalogUpdate(ContentPage page, TornevioTableView scrl, string filter)
		{
			// Rebuilds the whole table from scratch; with a filter, the show flags are recomputed
			// first.
			scrl.ChildClear(true);
			if (filter != null && filter != "")
			{
				CatalogFilter(filter);
			}
			// Starts the recursive build at the root marker "0" with indent level 0.
			CatalogUpdateEx(page, scrl, filter, "0", 0, -1);
		}
		//===============================
		private void CatalogUpdateEx(ContentPage page, TornevioTableView scrl, string filter, string parent, int level,int pos)
		{
			var nnc = "nodeid";
			var pnc = "parentnodeid";
			if (filter != null) filter = filter.ToLower();
			int count = 0;
			// For each parent the whole of gList is scanned, so siblings appear in list order and
			// each expanded node is followed at once by its children via recursion.
			foreach (var dic in gList)
			{
				count++;
				// With a filter active, rows whose show flag is false are skipped, and so are
				// their subtrees.
				if (filter != null && filter != "" && !Tools.ToBoolean(Tools.DicValueString(dic, "show"))) continue;
				// Root rows are those whose parentnodeid is "0" or empty.
				if (Tools.DicValueString(dic, pnc) == parent || (parent == "0" && Tools.DicValueString(dic, pnc)==""))
				{
					dic["level"] = level;
					if (Tools.DicValueBoolean(dic, "childrens"))
					{
						// Parents get a plus icon, or a minus icon when expanded, and are indented
						// 30 points per level.
						var im= Tools.ColorRenlevexScheme + "renlevex_plus.png";
						if (Tools.DicValueBoolean(dic, "expanded"))
						{
							im = Tools.ColorRenlevexScheme + "renlevex_minus.png";
						}
						scrl.ChildAdd(new TornevioCell(
							Utils.JsonFromObject(dic,false),
							new Dictionary<string, object>() {
									{ "caption", Tools.DicValueString(dic, "text") },
									{ "image", im },
									{ "rightmargin", level*30 },
									{ "height", 40 } },
							false,
							delegate (string s1, object o1, string s2)
							{
								// Tapping a parent flips its expanded flag and redraws the table
								// with the filter that was active when this row was built.
								dic["expanded"] = !Tools.DicValueBoolean(dic, "expanded");
								CatalogUpdate(page, scrl, filter);
								return;
							}
							), level * 30);
						if (Tools.DicValueBoolean(dic, "expanded"))
						{
							CatalogUpdateEx(page, scrl, filter, Tools.DicValueString(dic, nnc), level + 1, pos);
						}
					}
					else
					{
						scrl.ChildAdd(new TornevioCell(
							Utils.JsonFromObject(dic,false),
							new Dictionary<string, object>() {
									{ "caption", Tools.DicValueString(dic, "text") },
									{ "nextimage", Tools.ColorRenlevexScheme + "renlevex_detail.png" },
									{ "rightmargin", level*30 },
									{ "height", 40 } },
							true,
							delegate (string s1, object o1, string s2)
							{
								// Tapping a leaf passes the row itself to the callback, marked
								// with IsLaximo = false.
								dic["IsLaximo"] = false;
								gAction(dic);
								return;
							}
							), level * 30);
					}
				}
			}
			
		}
		//===============================
		private void CatalogFilter(string filter)
		{
			filter = filter.ToLower();
			var nnc = "nodeid";
			var pnc = "parentnodeid";
			var nc = "";
			// Walks the rows from last to first. A row is shown if its text contains the filter,
			// or if its nodeid equals the parent id nc of the last shown row. Example: rows
			// Engine(1, parent 0), Pump(2, parent 1), Seal(3, parent 2) with filter "seal": Seal
			// matches and nc becomes "2", Pump is shown via nc and nc becomes "1", Engine is shown
			// and nc resets to "".
			for (int i = gList.Count; i >= 1; i--)
			{
				gList[i - 1]["show"] = Tools.DicValueString(gList[i - 1], "text").ToLower().Contains(filter);
				if (nc != "" && Tools.DicValueString(gList[i -1 ], nnc) == nc) gList[i -1 ]["show"] = true;
				if((bool)gList[i-1]["show"])
				{
					nc = Tools.DicValueString(gList[i -1 ], pnc);
					// A root parent id stops the upward chain.
					if (nc == "" || nc == "0") nc = "";
				}
			}
		}
		//===============================
		public void ElementStart(ContentPage page, TornevioTableView scrl, Dictionary<string, object> dic, string code)
		{
			gPage = page;
			gScrl = scrl;
			// Keeps a copy so later edits to gDic do not change the caller's dictionary.
			gDic = new Dictionary<string, object>(dic);
			Tools.Waiting(page, true);
			// The unit list is looked up by the car's producer, its VIN and the node id, or by the
			// given code when one is passed in.
			var url = Tools.ServerUrl("https://api.elcats.ru/api/Units/") + Tools.DicValueString(App.Car, "ProducerId") + "/" + Utils.EncodeUrl(Tools.DicValueString(App.Car, "vin")) + "/" + Utils.EncodeUrl(Tools.DicValueString(gDic, "nodeid"));
			if (code != null)
			{
				url = Tools.ServerUrl("https://api.elcats.ru/api/Unit/") + Tools.DicValueString(App.Car, "ProducerId") + "/" + Utils.EncodeUrl(Tools.DicValueString(App.Car, "vin")) + "/" + Utils.EncodeUrl(code);
			}
			Utils.GetUrlContent(url,
				delegate (string st)
				{
					Tools.Waiting(page, false);
					// Each returned unit becomes a framed pair of cells: a caption row and a row
					// with its small picture.
					foreach (var d in Utils.DatasetFromString(st))
					{
						var image = Tools.ServerUrl("https://api.elcats.ru/api/Image/") + Tools.DicValueString(App.Car, "ProducerId") + "/" + Tools.DicValueString(d, "imageId") + "/small";
						scrl.FrameStart(null);

						scrl.ChildAdd(new TornevioCell(
							Utils.JsonFromObject(d,false), new Dictionary<string, object>() {
														{ "caption", Tools.DicValueString(d, "description")},
														{ "backgroundcolor", Tools.ColorRenlevexFrame},
														{ "rightmargin", 40 }, {"height",30} },
							false,
							null), 0);
						scrl.ChildAdd(new TornevioCell(
							Utils.JsonFromObject(d,false), new Dictionary<string, object>() {
							{ "mainimage", image},
							{ "mainimagestyle", "midle"},
							{ "backgroundcolor", Tools.ColorRenlevexFrame},
							{ "rightmargin", 40 }},
							false,
							delegate (string s1, object o1, string s2)
							{
								// Tapping the picture adds the full-size image address and
								// car/source ids to the unit row and passes it to the callback.
								d["largeimageurl"] = Tools.ServerUrl("https://api.elcats.ru/api/Image/") + Tools.DicValueString(gDic, "producerid") + "/" + Tools.DicValueString(d, "imageId") + "/full";
								d["ProducerId"] = Tools.DicValueString(App.Car, "ProducerId");
								d["SourceId"] = Tools.DicValueString(gDic, "srcId");
								d["Vin"] = Tools.DicValueString(App.Car, "Vin");
								gAction(d);
								return;
							}), 0);
						scrl.FrameEnd(null);
					}
					return;
				},
				Error, App.Maintoken
				);

		}
		//===============================
		public void ImageStart(ContentPage page, TornevioTableView scrl, Dictionary<string, object> dic)
		{
			gPage = page;
			gScrl = scrl;
			// Hides the table; the drawing and the marker layer replace it on the same page.
			gScrl.IsVisible = false;
			gDic = new Dictionary<string, object>(dic);
			gimage = new Xamarin.Forms.Image();
			gpad = new Xamarin.Forms.AbsoluteLayout();
			((AbsoluteLayout)page.Content).Children.Add(gimage);
			((AbsoluteLayout)page.Content).Children.Add(gpad);
			AbsoluteLayout.SetLayoutBounds(gimage,
				new Rectangle(0, Tools.TopGrid, Tools.Width, Tools.Height - Tools.TopGrid));
			AbsoluteLayout.SetLayoutBounds(gpad,
				new Rectangle(0, 0, Tools.Width, Tools.Height));

			((AbsoluteLayout)page.Content).LowerChild(gpad);
			((AbsoluteLayout)page.Content).LowerChild(gimage);
			
			ImageZoomInit();
			Tools.Waiting(page, true);
			var url = Tools.ServerUrl("https://api.elcats.ru/api/PartDescription/") + Tools.DicValueString(App.Car, "ProducerId") + "/" + Utils.EncodeUrl(Tools.DicValueString(App.Car, "Vin")) + "/" + Utils.EncodeUrl(Tools.DicValueString(dic, "unitid"));
			Utils.GetUrlContent(url,
				delegate (string st)
				{
					var all = Utils.DictFromString(st);
					// The image field is itself a JSON string whose ImageId gives the full-size
					// picture.
					gDic["largeimageurl"] = Tools.ServerUrl("https://api.elcats.ru/api/Image/") + Tools.DicValueString(App.Car, "ProducerId") + "/" + Tools.DicValueString(Utils.DictFromString(Tools.DicValueString(all, "image")), "ImageId") + "/full";
					pList = Utils.DatasetFromString(Tools.DicValueString(all, "rects"));
					gList = Utils.DatasetFromString(Tools.DicValueString(all, "parts"));
					// pnc values are trimmed in both lists so marker keys and part rows compare
					// equal.
					foreach (var d in pList)
					{
						d["pnc"] = Tools.DicValueString(d, "pnc").Trim();
					}
					foreach (var d in gList)
					{
						d["pnc"] = Tools.DicValueString(d, "pnc").Trim();
					}
					Tools.Waiting(page, false);
					// activenum is used for the first draw only; clearing it afterwards keeps
					// later pan and pinch redraws from passing it again.
					ImageUpdateMap(true, Tools.DicValueString(gDic, "activenum"), (List<string>)Tools.DicValue(gDic, "hilitenum"));
					gDic["activenum"] = "";
					return;
				},
				Error, App.Maintoken
				);
		}
		//============++++
		void ImageUpdateMap(bool create, string active, List<string> hilite)
		{
			// One tap handler is shared by all labels created in this pass.
			TapGestureRecognizer rec = null;
			if (create)
			{
				// With create set, the drawing is downloaded first and the method calls itself
				// without create once the size and source are known.
				Utils.GetBinaryUrlContent(Tools.DicValueString(gDic, "largeimageurl"),
					delegate (byte[] dat)
					{
						if (dat == null) return;
						gMapSize = PlatformApp.ImageSizeFromData(dat);
						gimage.Source = Xamarin.Forms.ImageSource.FromStream(() => { return new MemoryStream(dat); });
						ImageUpdateMap(false, active, hilite);
						return;
					},
				Error);
				return;
			}
			int FontSizeS = -1;
			// Markers cannot be placed before the part data has arrived.
			if (pList == null) return;
			int count = 0;
			foreach (var d in pList)
			{
				count++;
				// Marker key is "point" + pnc + "|" + flag; the same key finds the frame and, with
				// a "label" prefix, its label, so existing views are reused on each redraw.
				var point = "point" + Tools.DicValueString(d, "pnc") + "|" + Tools.DicValueString(d, "flag");
				Frame fr = (Xamarin.Forms.Frame)Utils.FindByClassName(gpad, point);
				RLabel lab = (RLabel)Utils.FindByClassName(gpad, "label" + point);
				if (fr == null)
				{
					fr = new Frame();
					fr.HasShadow = false;
					fr.ClassId = point;
					fr.BackgroundColor = Color.FromHex("1ABC9C");
					gpad.Children.Add(fr);
					lab = new RLabel();
					lab.ClassId = "label" + point;
					lab.Text = Tools.DicValueString(d, "pnc");
					lab.FontSize = Tools.lFontSmall;
					lab.TextColor = Color.White;
					lab.VerticalTextAlignment = TextAlignment.Center;
					lab.HorizontalTextAlignment = TextAlignment.Center;
					if (rec == null)
					{
						rec = new TapGestureRecognizer();
						rec.Tapped += (object sender, EventArgs e) =>
						{
							gwastouchetd = true;
							Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
							{
								gwastouchetd = false;
								return false;
							});
							// Substring(10) strips "labelpoint", leaving "pnc|flag"; for example
							// "labelpoint12|1" gives "12|1".
							var key = ((RLabel)sender).ClassId.Substring(10);
							if (gActivePoint != null)
							{
								ImagePointSelect(gActivePoint, false);
							}
							ImagePointSelect(key, true);
							// The action runs 200 ms after the tap, after the marker has been
							// recoloured.
							Xamarin.Forms.Device.StartTimer(TimeSpan.FromMilliseconds(200), () =>
							{
								var s = key.Split('|');
								if (s[1] == "1") // сборка
								{
									string c = "";
									string p = "";
									int cc = 0;
									// Flag "1": counts the part rows with this pnc. None does
									// nothing, one opens its product popup directly, and several
									// are listed in a popup to choose from.
									foreach (var p1 in gList)
									{
										if (s[0] == Tools.DicValueString(p1, "pnc"))
										{
											c = Tools.DicValueString(p1, "pcode");
											p = Tools.DicValueString(p1, "pid");
											cc++;
										}
									}
									if (cc == 0) return false;
									if (cc == 1)
									{
										TornevioTools.ProductPopup(gPage, new Dictionary<string, object>() {
											{ "PartNumber", c },
											{ "ProductId", p },
											{ "SourceId", Tools.DicValueString(gDic, "SourceId") }
										}, false, false, false, null);
										return false;
									}
									//---- detail list
									var tornevio = new TornevioPopup("elcatList", (Xamarin.Forms.AbsoluteLayout)gPage.Content, Tools.DicValueString(gDic, "description"), Tools.ColorRenlevexFrame, true, true);
									foreach (var p1 in gList)
									{
										if (s[0] == Tools.DicValueString(p1, "pnc"))
										{
											tornevio.MainScroll.ChildAdd(new TornevioCell(
												Utils.JsonFromObject(p1,false),
												new Dictionary<string, object>() {
													{ "caption", Tools.DicValueString(p1, "pcode") },
													{ "captionstyle", "bold" },
													{ "captioncolor",Tools.ColorRenlevexBlue },
													{ "detail", "Количество: "+Tools.DicValueString(p1, "qty") },
													{ "detailcolor",Tools.ColorRenlevexText },
													{ "backgroundcolor", Tools.ColorRenlevexFrame},
													{ "nextimage",Tools.ColorRenlevexScheme+"renlevex_detail.png" },
													{ "rightmargin", 20} },
												true,
												delegate (string s1, object o1, string s2)
												{
													// Closes the list before opening the chosen part's
													// product popup.
													tornevio.Close();
													TornevioTools.ProductPopup(gPage, new Dictionary<string, object>() {
														{ "PartNumber", Tools.DicValueString(p1, "pcode") },
														{ "ProductId", Tools.DicValueString(p1, "pid") },
														{ "SourceId", Tools.DicValueString(gDic, "SourceId") }
													}, false, false, false, null);
													return;
												}
											), 10);
											tornevio.MainScroll.ChildAddSpace(10);
										}
									}
									tornevio.MainScroll.ChildAddSpace(10);
									tornevio.Show();
								}
								// Flag "2": opens the product popup for the first marker row with
								// this pnc.
								if (s[1] == "2") // предложения
								{
									foreach (var p1 in pList)
									{
										if (s[0] == Tools.DicValueString(p1, "pnc"))
										{
											TornevioTools.ProductPopup(gPage, new Dictionary<string, object>() {
													{ "PartNumber", Tools.DicValueString(p1, "pcode") },
													{ "ProductId", Tools.DicValueString(p1, "pid") },
													{ "SourceId", Tools.DicValueString(gDic, "SourceId") }
												}, false, false, false, null);
											break;
										}
									}
								}
								// Flag "3": passes the marker's pnc as code, with the drawing's
								// description, to the callback.
								if (s[1] == "3") // выноска
								{
									gAction(new Dictionary<string, object>() {
										{"code",s[0] },
										{ "text",Tools.DicValueString(gDic,"description")}
									});
								}
								return false;
							});
							return;
						};
					}
					lab.GestureRecognizers.Add(rec);
					gpad.Children.Add(lab);
				}
				// Highlighted and active parts are recoloured on every redraw; an active pnc wins
				// because it is checked last.
				if (hilite != null && hilite.IndexOf(Tools.DicValueString(d, "pnc")) >= 0)
				{
					fr.BackgroundColor = Color.FromHex("1ABC9C");
					lab.TextColor = Color.White;
				}
				if (Tools.DicValueString(d, "pnc") == active)
				{
					fr.BackgroundColor = Color.FromHex("FFAC35");
					lab.TextColor = Color.Black;
				}
				// pscale is the larger of the width and height ratios between natural and shown
				// size, matching an aspect-fit picture.
				var pscale = gMapSize.Width / (gimage.Width * gimage.Scale);
				if(gMapSize.Height / (gimage.Height * gimage.Scale) > pscale)
				{
					pscale = gMapSize.Height / (gimage.Height * gimage.Scale);
				}
				// rnew.X/Y is the top left of the fitted picture. (W - W*Scale)/2 accounts for
				// Scale working about the view's centre, and the second term centres the fitted
				// picture. Example: map 2000x1000 in a 400x400 view at scale 1 gives pscale 5, a
				// 400x200 picture, and rnew at X, Y+100.
				var rnew = new Rectangle(
					gimage.X + (gimage.Width-(gimage.Width*gimage.Scale))/2+(gimage.Width*gimage.Scale-gMapSize.Width/pscale)/2,
					gimage.Y + (gimage.Height - (gimage.Height* gimage.Scale)) / 2+( gimage.Height*gimage.Scale - gMapSize.Height / pscale) / 2,
					gimage.Width*gimage.Scale,
					gimage.Height*gimage.Scale
					);
				var r = new Rectangle(Tools.ToInt(Tools.DicValueString(d, "x1")), Tools.ToInt(Tools.DicValueString(d, "y1")), Tools.ToInt(Tools.DicValueString(d, "x2")) - Tools.ToInt(Tools.DicValueString(d, "x1")), Tools.ToInt(Tools.DicValueString(d, "y2")) - Tools.ToInt(Tools.DicValueString(d, "y1")));
				// Continuing the example, a rectangle x1=100,y1=50,x2=300,y2=150 maps to (X+20,
				// Y+110, 40, 20).
				var r2 = new Rectangle(rnew.X+r.X / pscale, rnew.Y+ r.Y / pscale, r.Width / pscale, r.Height / pscale);
				AbsoluteLayout.SetLayoutBounds(fr, r2);
				AbsoluteLayout.SetLayoutBounds(lab, r2);
				// The font size is worked out once per pass from the first marker's height less 4
				// points, capped at FontMedium, and applied to every label.
				if (FontSizeS < 0)
				{
					FontSizeS = FontSizeFromHeight(r.Height/pscale-4);
					if (FontSizeS > Tools.FontMedium) FontSizeS = Tools.FontMedium;
				}
				lab.FontSize = FontSizeS;
			}
		}
		//============++++
		void ImageZoomInit()
		{
			PanGestureRecognizer pan = new PanGestureRecognizer();
			pan.PanUpdated += (object sender, PanUpdatedEventArgs e) =>
			{
				if (e.StatusType == GestureStatus.Started)	// начало движения
				{
					// Stores the start position; TotalX/TotalY are measured from it.
					gpoint = new Point(gimage.X, gimage.Y);
					gwastouchetd = true;
					gcanscroll = true;
					PlatformApp.OutputDebugString("********************");
				}
				if (e.StatusType == GestureStatus.Running)	// движение
				{
					double dx = e.TotalX, dy = e.TotalY;
					if (gwastouchetd)
					{
						PlatformApp.OutputDebugString("****-" + dx.ToString("F0") + "x" + dy.ToString("F0"));
						gwastouchetd = false;
						// If the first update of a gesture has already moved more than 30 points
						// on either axis, panning is turned off for the rest of that gesture.
						if (Math.Abs(dx) > 30 || Math.Abs(dy) > 30) gcanscroll = false;
					}
					if (!gcanscroll) return;
					// Clamps the offsets so the scaled picture's left edge stays at or left of 0,
					// its right edge at or beyond the screen width, its top at or above TopGrid,
					// and its bottom at or below the screen height.
					if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X + dx > 0) dx = -((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X);
					if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X + gimage.Width * gimage.Scale + dx < Tools.Width) dx = Tools.Width - ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gpoint.X + gimage.Width * gimage.Scale);
					if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y + dy > Tools.TopGrid) dy = Tools.TopGrid - ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y);
					if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y + gimage.Height * gimage.Scale + dy < Tools.Height) dy = Tools.Height - ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gpoint.Y + gimage.Height * gimage.Scale);
					AbsoluteLayout.SetLayoutBounds(gimage, new Rectangle(gpoint.X + dx, gpoint.Y + dy, gimage.Width, gimage.Height));
					ImageUpdateMap(false, Tools.DicValueString(gDic, "activenum"), (List<string>)Tools.DicValue(gDic, "hilitenum"));
				}
				return;
			};
			PinchGestureRecognizer pinch = new PinchGestureRecognizer();
			pinch.PinchUpdated += (object sender, PinchGestureUpdatedEventArgs e) =>
			{
				PlatformApp.OutputDebugString("e=" + e.Scale.ToString());
				// A new scale is accepted only while it stays at least 1 and below 5; the position
				// is re-clamped either way.
				if (gimage.Scale * e.Scale >= 1 && gimage.Scale * e.Scale < 5)
				{
					gimage.Scale = gimage.Scale * e.Scale;
				}
				ImageCorrectScale();
				return;
			};
			gpad.GestureRecognizers.Add(pan);
			gpad.GestureRecognizers.Add(pinch);
		}
		//============
		void ImageCorrectScale()
		{
			double x = gimage.X, y = gimage.Y;
			// Same edge limits as in panning, applied to the current position after a scale
			// change.
			if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + x > 0) x = -((gimage.Width - gimage.Width * gimage.Scale) / 2);
			if ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gimage.Width * gimage.Scale + x < (Tools.Width)) x = Tools.Width - ((gimage.Width - gimage.Width * gimage.Scale) / 2 + gimage.Width * gimage.Scale);
			if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + y > Tools.TopGrid) y = Tools.TopGrid - ((gimage.Height - gimage.Height * gimage.Scale) / 2);
			if ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gimage.Height * gimage.Scale + y < (Tools.Height)) y = Tools.Height - ((gimage.Height - gimage.Height * gimage.Scale) / 2 + gimage.Height * gimage.Scale);
			AbsoluteLayout.SetLayoutBounds(gimage, new Rectangle(x, y, gimage.Width, gimage.Height));
			ImageUpdateMap(false, Tools.DicValueString(gDic, "activenum"), (List<string>)Tools.DicValue(gDic, "hilitenum"));

		}
		//============
		void ImagePointSelect(string key, bool active)
		{
			// Only selection records the key; deselecting leaves gActivePoint as it is, and the
			// tap handler then selects the new key.
			if (active) gActivePoint = key;
			foreach (View v in gpad.Children)
			{
				for (int i = 1; i <= 9; i++)
				{
					var point = "point"+key;
					if (v.ClassId == point)
					{
						if (active)
						{
							((Frame)v).BackgroundColor = Color.FromHex("FFAC35");
						}
						else
						{
							// A deselected frame goes back to blue if its key is in hilitenum,
							// otherwise to the default green.
							var hilite = (List<string>)Tools.DicValue(gDic, "hilitenum");
							if(hilite!=null && hilite.IndexOf(key) >= 0)
							{
								((Frame)v).BackgroundColor = Color.FromHex(Tools.ColorRenlevexBlue);
							}
							else
							{
								((Frame)v).BackgroundColor = Color.FromHex("1ABC9C");
							}
						}
					}
					if (v.ClassId == "label" + point)
					{
						if (active)
						{
							((RLabel)v).TextColor = Color.Black;
						}
						else
						{
							((RLabel)v).TextColor = Color.White;
						}
					}
				}

			}
		}
		//============
		int FontSizeFromHeight(double height)
		{
			// Returns the largest size from 1 to 70 at which "99" fits the height. For example, if
			// size 13 is the first too tall, 12 is returned; 1 is the minimum, and 70 is returned
			// if none is too tall.
			for (int i = 1; i <= 70; i++)
			{
				if (PlatformApp.StringSize("99", "", i, 1000).Height > height)
				{
					if (i > 1) return (i - 1);
					return (1);
				}
			}
			return (70);
		}

		/// <summary>
		/// Shared failure handler for downloads: hides the waiting indicator and shows the message
		/// in an alert.
		/// </summary>
		void Error(string st)
		{
			Tools.Waiting(gPage, false);
			gPage.DisplayAlert("Ошибка", st, "OK");
		}
	}
}
