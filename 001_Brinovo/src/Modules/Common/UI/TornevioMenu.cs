/*
 * Shows a horizontally scrolling menu of TornevioButton items built from dictionaries, where
 * buttons of ActiveButtonType count as selected. A tap on an item, or SelectItemAt with
 * withaction, deselects the rest, marks that item active and passes its stored dictionary to
 * OnClick. A tap also scrolls the item into view. Buttons keeps captions in the order added, and
 * RemoveItemAt drops the same index from it and from the child list.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using System;

namespace Common
{
	public class TornevioMenu:RScrollView  
	{
		public Action<Dictionary<string,object>> OnClick;
		/// <summary>
		/// DeselectAll resets only buttons of this type, so it must match the type given to a
		/// selected button.
		/// </summary>
		public TornevioButtonType ActiveButtonType=TornevioButtonType.MenuActive;
		public List<string> Buttons=new List<string>(); 



		public void Refresh(bool animate) 
		{
			BackgroundColor = Color.FromHex (Tools.ColorRenlevexBackground);
			gMainLayer.BackgroundColor = Color.FromHex (Tools.ColorRenlevexBackground);
			foreach (var ch in gMainLayer.Children) {
				var b = (TornevioButton)ch;
				b.Refresh ();
			}
			MoveToActive (animate);
		}

		public void Clear() 
		{
			ChildClear();
			Buttons.Clear ();
		}




		void DeselectAll() 
		{
			foreach (var ch in gMainLayer.Children) {
				var b = (TornevioButton)ch;
				if (b.Type == ActiveButtonType) { b.SetType (TornevioButtonType.MenuInactive); }
			}
		}

		/// <summary>
		/// A spacer of 10 comes before the first item and after every added item; the constructor
		/// adds one more trailing 10 only when data is given.
		/// </summary>
		public TornevioMenu(List<Dictionary<string,object>> data=null,Action<Dictionary<string,object>> click=null)
		{
			OnClick=click;

			ClassId = "ExMenu";

			HideScrollBar=true;
			Orientation=ScrollOrientation.Horizontal;

			ChildAddSpace (10);
			WidthRequest=Tools.Width;
			HeightRequest=50;


			if (data!=null) {
				foreach (var d in data) {
					AddItem(d);
				}
				ChildAddSpace (10);
			}
		}

		public void CenterContent() 		
		{
			if (gMainLayer.Children.Count > 0) {
				var bt = (TornevioButton)gMainLayer.Children [0];
				// Only the first child is centred, and only when the menu is more than 20 wider
				// than it.
				if (WidthRequest-bt.WidthRequest > 20) {
					AbsoluteLayout.SetLayoutBounds (bt, new Rectangle ((WidthRequest - bt.WidthRequest) / 2, 0, bt.WidthRequest, bt.HeightRequest));
				}
			}
		}

		public void SelectItemAt(int i,bool withaction=false)
		{
			DeselectAll ();
			// An index out of range still clears the selection but selects nothing.
			if (gMainLayer.Children.Count>i) {
				var b=(TornevioButton)gMainLayer.Children[i];
				b.SetType(ActiveButtonType);
				// OnClick is called without a null check, so it must be set when withaction is
				// true.
				if (withaction) {
					OnClick(b.UserData);
				}
			}
		}
		public TornevioButton ActiveItem()
		{
			foreach (var ch in gMainLayer.Children) {
				if (ch is TornevioButton && ((TornevioButton)ch).Type==ActiveButtonType)
				{
					return (TornevioButton)ch;
				}
			}
			return null;			
		}
		public void RemoveItemAt(int i)
		{
			// A negative index counts from the end: with 5 children, -1 becomes 4.
			if (i<0) { i=gMainLayer.Children.Count+i; }
			if (gMainLayer.Children.Count>i && i>=0){
				if (Orientation==ScrollOrientation.Horizontal){ ChildX-= (int)gMainLayer.Children[i].WidthRequest; }
				else { ChildY-= (int)gMainLayer.Children[i].HeightRequest; }
				Buttons.RemoveAt(i);
				gMainLayer.Children.RemoveAt(i);
			}
		}			

		public void AddItem(Dictionary<string,object> d)
		{
			var tp=TornevioButtonType.MenuInactive;
			// Any other or missing type gives MenuInactive.
			if (Tools.DicValueString (d, "type") == "MenuActive") { tp = TornevioButtonType.MenuActive; }
			if (Tools.DicValueString (d, "type") == "MenuDot") { tp = TornevioButtonType.MenuDot; }
			if (Tools.DicValueString (d, "type") == "BlueSmall") { tp = TornevioButtonType.BlueSmall; }
			var bt=new TornevioButton(tp,Tools.DicValueString(d,"caption"),0,(o,e)=> {
				var b=(TornevioButton)o;
				DeselectAll ();
				b.SetType (ActiveButtonType);
				OnClick (b.UserData);
				MoveToActive (true);
			},Tools.DicValueString(d,"image"),Tools.DicValueString(d,"rightimage"),Tools.DicValueBoolean(d,"imagebig"));
			// Stores a copy of the dictionary, so later changes to d do not reach the button or
			// OnClick.
			bt.UserData = new Dictionary <string,object>(d);
			ChildAdd (bt);
			ChildAddSpace(10);
			Buttons.Add (Tools.DicValueString(d,"caption"));
		}

		public void MoveToActive(bool animate) 
		{
			foreach (var ch in gMainLayer.Children) {
				var b = (TornevioButton)ch;
				if (b.Type == ActiveButtonType) {
					// Example with Tools.Width 360: a button at X 400, width 80, with ScrollX 0
					// ends at 480, past the edge, so the view scrolls to 140 and leaves 20 to its
					// right. A button left of the view scrolls to its X minus 20.
					if (b.X + b.WidthRequest - ScrollX > Tools.Width) { 
						ScrollToAsync (b.X + b.WidthRequest + 20 - Tools.Width, 0, animate);
					}
					if (b.X - ScrollX < 0) { 
						ScrollToAsync (b.X - 20, 0, animate);
					}
				}
			}


		}

	}
}
