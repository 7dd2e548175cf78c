/*
 * Frame subclass holding border settings and a refresh hook. Refresh runs OnRefresh only when it
 * is assigned and otherwise does nothing.
 */
using System;
using Xamarin.Forms;

namespace Common
{
    public class RFrame : Frame
    {
        public int BorderWidth;
        public string BorderStyle;
        public Action OnRefresh;
        public RFrame() : base() { }

        public void Refresh()
        {
            if (OnRefresh != null)
                OnRefresh();
        }
    }
}
