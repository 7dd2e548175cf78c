/*
 * Shows a full-screen page where an image is displayed in an SImageMap with an edit rectangle,
 * optionally preset from rect. When fin is given, the map's rectangle changes are copied into
 * gRect and gImageSize. The caption's right button then passes those values to fin before popping
 * the page, and the left button only pops. Without fin, the map callbacks stay unset and only a
 * back button is shown.
 */
using Common;
namespace Brinovo
{
    public partial class TornevioImageCorrect : ContentPage
    {
        /// <summary>
        /// Holds the preset rect or the last rectangle the map reported; stays default if neither
        /// happens.
        /// </summary>
        Rect gRect;
        /// <summary>
        /// Set only by OnEditRectChange, so it stays zero-size unless the rectangle is moved.
        /// </summary>
        Microsoft.Maui.Graphics.Size gImageSize;
        public TornevioImageCorrect(string caption, byte[] inp, Rect rect, Action<Rect, Microsoft.Maui.Graphics.Size> fin)
        {
            InitializeComponent();
            BackgroundColor = Color.FromArgb(Tools.ColorRenlevexBackground);
            Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<Microsoft.Maui.Controls.PlatformConfiguration.iOS>(), Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);


            this.SetValue(NavigationPage.HasNavigationBarProperty, false);
            main.BackgroundColor = Color.FromArgb(Tools.ColorRenlevexBackground);
            SImageMap map = new SImageMap(Tools.ColorRenlevexFrame);
            if (fin != null)
            {
                map.OnSelectObject = (pos, dic) => {
                    map.SelectObject(pos, "FFAC35", "000000");
                };
                map.OnEditRectChange = (Rect r, Microsoft.Maui.Graphics.Size imsize) => {
                    gRect = r;
                    gImageSize = imsize;
                };
            }
            // The rectangle starts empty here and is only filled by SetRect below.
            map.EditRectInit(Tools.ColorRenlevexBlue,true);
            map.WidthRequest = Tools.Width;
            map.HeightRequest = Tools.Height - Tools.TopGrid;
            AbsoluteLayout.SetLayoutBounds(map, new Rect(0, Tools.TopGrid, Tools.Width, Tools.Height - Tools.TopGrid));
            map.SetImage(inp);
            // A rect with zero or negative width or height is ignored, leaving both gRect and the
            // map rectangle empty.
            if (rect.Width > 0 && rect.Height > 0)
            {
                gRect = rect;
                map.SetRect(rect);
            }

            main.Children.Add(map);
            if (fin != null)
            {
                TornevioTools.TornevioCaption(main, caption,
                    Tools.ColorRenlevexScheme + "renlevex_popup_back.png",
                    Tools.ColorRenlevexScheme + "renlevex_popup_ok.png",
                    (s) =>
                    {
                        if (s == "left")
                        {
                            Navigation.PopAsync();
                        }
                        if (s == "right")
                        {
                            // fin receives whatever gRect and gImageSize hold at this moment,
                            // before the page is popped.
                            fin.Invoke(gRect,gImageSize);
                            Navigation.PopAsync();
                        }
                    });
            }
            else
            {
                TornevioTools.TornevioCaption(main, caption,
                    Tools.ColorRenlevexScheme + "renlevex_popup_back.png",null,
                    (s) =>
                    {
                        if (s == "left")
                        {
                            Navigation.PopAsync();
                        }
                    });

            }
        }
    }
}
