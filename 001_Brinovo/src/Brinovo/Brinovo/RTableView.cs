/*
 * TableView whose queries work through events. Each method stores its section and row in sect and
 * ro, raises a handler, and returns what the handler left in rc, sect and ro. ScrollTo,
 * RectForCell, SelectedRow and TopRow invoke their handler without a null check, so it must be
 * attached first. SetSeparatorColor skips a missing handler.
 */
using System;
using Xamarin.Forms;
namespace Brinovo
{
    public class RTableView : TableView
    {
        public EventHandler gOnScroll;
        public EventHandler gOnSelected;
        public EventHandler gOnTop;
        public EventHandler gOnRect;
        public EventHandler gChangeProp; 
        public int sect;
        public int ro;
        public string gSepColor;
        public bool HeaderHide;
        public bool FooterHide;
        public bool RowDeviderHide;
        public Rectangle rc;
        public VisualElement el;
        public Action<object, object> OnScrolled;

        public bool IsScroll = true;

        public void SetSeparatorColor(string cl)
        {
            gSepColor = cl;
            if (gChangeProp!=null)
            {
                gChangeProp.Invoke(this, null);
            }
        }
        /// <summary>
        /// The handler reads the target from sect and ro.
        /// </summary>
        public void ScrollTo(int section,int row)
        {
            sect = section;
            ro = row;
            gOnScroll.Invoke(this,null);
        }

        /// <summary>
        /// The handler must write the cell's rectangle into rc before returning.
        /// </summary>
        public Rectangle RectForCell(int section,int row)
        {
            sect = section;
            ro = row;
            gOnRect.Invoke(this, null);
            return rc;
        }

        /// <summary>
        /// The result packs the section into X and the row into Y, as the handler left them in sect
        /// and ro.
        /// </summary>
        public Point SelectedRow()
        {
            gOnSelected.Invoke(this, null);
            return new Point(sect,ro);
        }

        public Point TopRow()
        {
            gOnTop.Invoke(this, null);
            return new Point(sect,ro);
        }
    }
}
