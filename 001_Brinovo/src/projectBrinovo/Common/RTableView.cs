/*
 * Extends TableView with public fields and delegate hooks that pass requests outward. Each request
 * method stores its arguments in sect and ro, raises the matching handler, then reads its result
 * back from sect, ro or rc. SetSeparatorColor works the same way through gChangeProp.
 */
using System;
using Xamarin.Forms;

namespace Common
{
    public class RTableView: TableView
    {
        public EventHandler gOnScroll;
        public EventHandler gOnSelected;
        public EventHandler gOnTop;
        public EventHandler gOnRect;
        public EventHandler gChangeProp;
        public int sect;
        public int ro;
        public string gSepColor;
        public bool IsScroll=true;

        public bool HeaderHide;
        public bool FooterHide;
        public bool RowDeviderHide;
        public Rectangle rc;
        public VisualElement el;

        public void SetSeparatorColor(string cl)
        {
            gSepColor = cl;
            if (gChangeProp != null)
            {
                gChangeProp(this, null);
            }
        }

        public void ScrollTo(int section, int row)
        {
            sect = section;
            ro = row;
            gOnScroll(this, null);
        }

        /// <summary>
        /// The rectangle returned is whatever rc holds once gOnRect returns, so the handler must
        /// store it there, reading the requested cell from sect and ro.
        /// </summary>
        public Rectangle RectForCell(int section, int row)
        {
            sect = section;
            ro = row;
            gOnRect(this, null);
            return rc;
        }

        public Point SelectedRow()
        {
            // Nothing is written before the handler runs, so the point returned is the sect and ro
            // values the handler leaves behind.
            gOnSelected(this, null);
            return new Point(sect, ro);
        }

        public Point TopRow()
        {
            gOnTop(this, null);
            return new Point(sect, ro);
        }

        public Action<object, object> OnScrolled;
    }
}
