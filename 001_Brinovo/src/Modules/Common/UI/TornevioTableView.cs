/*
 * Builds a table in which each ViewCell row hosts one view and draws the gaps queued before it.
 * ChildAddSpace and ChildAddSeparator queue gaps tagged with the current frameStatus, and the next
 * ChildAdd lays them out and clears the queue. FrameStart and FrameEnd step frameStatus so that
 * rows between them get frame images and a 20 inset. FrameStatus queues a badge for the next row,
 * and ChildFinish flushes leftover gaps as an empty row.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using System;
using System.IO;

namespace Common
{
	public class TornevioTableView:TableView
	{
		string frameColor=null;
		/// <summary>
		/// Frame state: 0 none, 1 just opened, 2 inside, 3 closing; ChildAdd moves 1 to 2 and 3 to
		/// 0.
		/// </summary>
		int frameStatus=0;
		public EventHandler<ScrolledEventArgs> Scrolled;
		public int ScrollX=0;
		public int ScrollY=0;
		public int FirstVisibleRow=0;
		public int LastVisibleRow=0;
		public int RowCount=0;
		public Size ContentSize;
		string needStatus=null;
		string needStatusColor;

		public TornevioTableView () :base()
		{
			HasUnevenRows = true;
			gSpaceDevider = new List<Dictionary<string, object>>();

		}
		public void InitChildScroll() {}

		public Label ChildAddLabel(string caption,string style,string color,TextAlignment align=TextAlignment.Start,string rightimage=null,Action imageclick=null)
		{
			var caell = new AbsoluteLayout ();				
			var lb = new RLabel () { 
				Text = caption,
				FontSize = Tools.FontSizeFromStyle (style),
				FontAttributes = Tools.FontAttributesFromStyle (style),
				TextColor = Color.FromHex (color),
				HorizontalTextAlignment = align,
				VerticalTextAlignment = TextAlignment.Center
			};
			if (imageclick!=null) {
				var tg=new TapGestureRecognizer ();
				tg.Tapped += (o, e) => {
					imageclick ();
				};
				lb.GestureRecognizers.Add (tg);
			}
			// Inside a frame the row is 40 narrower, matching the 20 left inset that ChildAdd
			// applies. Text wraps at the row width less 10 on each side, less the image and its 5
			// gap.
			var caprog=10;
			var dw=Tools.Width;
			if (frameStatus>0) { dw-=40; }
			var w=dw-caprog*2;
			var imw=0.0;
			var ctw=0.0;
			var imh=0.0;
			if (rightimage!=null && rightimage!="") {
				// The right image is square, 1.4 times the height of one measured text line.
				imh=PlatformApp.StringSize("999",style,lb.FontSize,w).Height*1.4;
				imw=imh;
				ctw=5;
			}
			var capsize=PlatformApp.StringSize(caption,style,lb.FontSize,w-imw-ctw);
			var h=capsize.Height+8;
			// The row is the text height plus 8, but never shorter than the image.
			if (rightimage!=null && rightimage!="" && h<imh) { h=imh; }

			double px=caprog;
			// Example: row width 360, text 100 wide, no image: Center puts the label at x 130 and
			// End at 250.
			if (align==TextAlignment.Center) { px=(dw-capsize.Width-imw-ctw)/2; }
			if (align==TextAlignment.End) { px=dw-capsize.Width-imw-ctw-caprog; }
			AbsoluteLayout.SetLayoutBounds (lb, new Rectangle (px, (h-capsize.Height)/2, capsize.Width+10, capsize.Height));
			caell.HeightRequest = h;
			caell.Children.Add (lb);

			if (rightimage!=null && rightimage!="") {
				var tg=new TapGestureRecognizer ();
				tg.Tapped += (o, e) => {
					if (imageclick!=null) { imageclick (); }
				};

				var im=new Image () { Source = rightimage };
				im.GestureRecognizers.Add (tg);
				AbsoluteLayout.SetLayoutBounds (im, new Rectangle (px+capsize.Width+ctw, 0, imh, imh));
				caell.Children.Add (im);
			}

			caell.WidthRequest = dw;

			ChildAdd (caell);				
			return lb;
		}
		public void ChildClear(bool topmenu=true) 
		{
			if (Root.Count > 0) {
				Root.Clear ();
			}
			gSpaceDevider.Clear ();


		}
		List<Dictionary<string,object> > gSpaceDevider;  
		public void ChildAdd(View vi,int left=0) 
		{
			if (Root.Count == 0) {
				var section = new TableSection ();
				Root.Add (section);
			}
			var cell = new ViewCell ();
			var ccell = new AbsoluteLayout ();
				ccell.BackgroundColor = Color.FromHex (Tools.ColorRenlevexBackground); 

			int top=0;
			int notchtop=0;

			for (var s=1;s<=gSpaceDevider.Count;s++) {				
				if ((int)gSpaceDevider [s - 1]["frameStatus"] > 0) { 
					if (gSpaceDevider [s - 1]["type"].ToString () == "Space") { 
						notchtop+=(int)gSpaceDevider [s - 1]["size"];						
					}
					if (gSpaceDevider [s - 1]["type"].ToString () == "Separator") { 
						notchtop+=5;						
					}
				}
				else { 
					if (gSpaceDevider [s - 1]["type"].ToString () == "Space") { 
						top+=(int)gSpaceDevider [s - 1]["size"];						
					}
					if (gSpaceDevider [s - 1]["type"].ToString () == "Separator") { 
						var marg=(int)gSpaceDevider [s - 1]["margin"];
						var vis = new AbsoluteLayout ();
						AbsoluteLayout.SetLayoutBounds (vis,new Rectangle (10+marg,top+2,Tools.Width-20-marg*2,1));
						vis.BackgroundColor = Color.FromHex (Tools.ColorRenlevexSeparator);
						ccell.Children.Add (vis);							
						top+=5;
					}
				}
			}					


			if (frameStatus > 0) {
				left+=20;
			}

			// For state 1 this draws the opening frame part and then also runs the state 2 block
			// in the same call, so the first framed row gets both images. For state 3 it draws
			// only the closing part.
			if (frameStatus == 1 || frameStatus == 3) {
				var imtop = new Image ();
				var img = PlatformApp.GetFramePart (frameStatus,Tools.ColorRenlevexScheme);
				if (img != null) { imtop.Source = ImageSource.FromStream (() => new MemoryStream (img)); }
				ccell.Children.Add (imtop);
				AbsoluteLayout.SetLayoutBounds (imtop,new Rectangle (0,top,Tools.Width,31));
				top+=30;
				ccell.HeightRequest = top;
				imtop.Aspect = Aspect.Fill;
				if (frameStatus == 1) {
					frameStatus = 2;
				}
			}
			if (frameStatus == 2) {
				var imcenter = new Image ();
				var img = PlatformApp.GetFramePart (frameStatus,Tools.ColorRenlevexScheme);
				if (img != null) { imcenter.Source = ImageSource.FromStream (() => new MemoryStream (img)); }
				imcenter.Aspect = Aspect.Fill;
				// The centre image spans the view plus the framed gaps, plus 1.
				AbsoluteLayout.SetLayoutBounds (imcenter,new Rectangle (0,top,Tools.Width,(vi != null ? vi.HeightRequest : 0) + notchtop+1));
				ccell.Children.Add (imcenter);
				// Zeroed so the framed gaps are not added again to the row height below.
				notchtop=0;
			}

			// Framed gaps are placed here, below the frame image, by the same rules as above.
			for (var s=1;s<=gSpaceDevider.Count;s++) {				
				if ((int)gSpaceDevider [s - 1]["frameStatus"] != 0) { 
					if (gSpaceDevider [s - 1]["type"].ToString () == "Space") { 
						top+=(int)gSpaceDevider [s - 1]["size"];;						
					}
					if (gSpaceDevider [s - 1]["type"].ToString () == "Separator") { 
						var marg=(int)gSpaceDevider [s - 1]["margin"];
						var vis = new AbsoluteLayout ();
						AbsoluteLayout.SetLayoutBounds (vis,new Rectangle (10+marg,top+2,Tools.Width-20-marg*2,1));
						vis.BackgroundColor = Color.FromHex (Tools.ColorRenlevexSeparator);
						ccell.Children.Add (vis);							
						top+=5;
					}
				}
			}				

			if (vi!=null) {
				ccell.Children.Add (vi);
				AbsoluteLayout.SetLayoutBounds (vi, new Rectangle (left,top,vi.WidthRequest,vi.HeightRequest));
				ccell.HeightRequest = top+vi.HeightRequest+notchtop;
			}


				// A status queued by FrameStatus is drawn once, as a badge 40 high at the top
				// right and 40 wider than its text, then cleared.
				if (needStatus!=null) {
					var frm=new Frame();
					frm.CornerRadius=20;
					frm.BackgroundColor=Color.FromHex(needStatusColor);
					frm.HasShadow=false;
					ccell.Children.Add(frm);
					double frmwidth=PlatformApp.StringSize(needStatus,"",Tools.FontSmall,1000).Width+40;
					AbsoluteLayout.SetLayoutBounds(frm,new Rectangle(Tools.Width-5-frmwidth,0,frmwidth,40));
					var frmlb=new RLabel(){ 
						Text=needStatus,
						FontSize=Tools.FontSmall,
						HorizontalTextAlignment=TextAlignment.Center,
						VerticalTextAlignment=TextAlignment.Center,
						TextColor=Color.FromHex("#000000")
					};
					AbsoluteLayout.SetLayoutBounds(frmlb,new Rectangle(Tools.Width-5-frmwidth,0,frmwidth,40));
					ccell.Children.Add(frmlb);
					needStatus=null;
				}


			// Rows without a view, from FrameEnd or ChildFinish, take only the height of their
			// gaps and frame image.
			if (vi == null) {
				ccell.HeightRequest = top;
				ccell.BackgroundColor = Color.FromHex (Tools.ColorRenlevexBackground);
			}

			cell.View = ccell;
			cell.Height = ccell.HeightRequest;
			// Every row goes into the single section created on the first add.
			Root [0].Add (cell);
			if (frameStatus == 3) { frameStatus = 0; }
			gSpaceDevider.Clear();
		}
		public void FrameStart(string color=null) 
		{
			frameColor=color;
			if (frameColor==null) { frameColor=Tools.ColorRenlevexFrame; }
			frameStatus = 1;
		}
		public void FrameEnd(string color=null) 
		{
			frameStatus = 3;
			ChildAdd (null);
		}

		public void ChildAddSpace(double space = 10) 
		{ 
			// The size is truncated to an int, so 7.9 becomes 7; the stored frameStatus decides
			// which loop in ChildAdd places it.
			gSpaceDevider.Add(new Dictionary<string,object>(){{"type","Space"},{"size",(int)space},{"frameStatus",frameStatus}});
		}
		public void ChildAddSeparator(double margin) 
		{ 
			gSpaceDevider.Add(new Dictionary<string,object>(){{"type","Separator"},{"margin",(int)margin},{"frameStatus",frameStatus}});
		}
		public void ChildFinish() 
		{ 
			// With nothing queued, no empty row is added.
			if (gSpaceDevider.Count == 0) { return; }
			ChildAdd (null);

		}

		public void FrameStatus(string status,string statuscolor)
		{
			needStatus = status;
			needStatusColor = statuscolor;
		}


	}
}
