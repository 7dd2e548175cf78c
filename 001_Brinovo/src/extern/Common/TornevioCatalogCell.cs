/*
 * Builds one tappable catalog card from a string-keyed dictionary, placing background, image,
 * caption, detail text and a right-hand badge at absolute positions. The constructor stores the
 * key, tap callback and orientation, then hands the dictionary to UpdateContent, which can be
 * called again later to rebuild the card. UpdateContent runs in two passes: it first computes
 * rectangles for each part according to which keys have non-empty values and the orientation, then
 * it adds the views in a fixed back-to-front order. A transparent label covering the whole card is
 * added last and carries the tap gesture that reports Key to MainAction.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Common
{
    /// <summary>
    /// Sizing comes from WidthRequest and HeightRequest, which the constructor sets before the
    /// first layout pass, so UpdateContent depends on them being set already.
    /// </summary>
    public class TornevioCatalogCell : AbsoluteLayout
    {
        /// <summary>
        /// Passed unchanged to MainAction when the card is tapped, so the callback can tell which
        /// card was hit.
        /// </summary>
        public String Key;
        public Action<String> MainAction;
        /// <summary>
        /// Copy of the dictionary taken at the start of the last UpdateContent call, before caption
        /// and detail are trimmed.
        /// </summary>
        public Dictionary<String, Object> Content;
        /// <summary>
        /// True only for StackOrientation.Horizontal; any other orientation takes the vertical
        /// layout branch.
        /// </summary>
        private bool gHorisontal;

        // ==================
        public TornevioCatalogCell(String key, Dictionary<String, Object> field, StackOrientation orientation,
                double width, double height, Action<String> act)
        {
            Key = key;
            MainAction = act;
            gHorisontal = (orientation == StackOrientation.Horizontal) ? true : false;
            // UpdateContent below replaces this copy straight away, so the copy made here is
            // overwritten.
            Content = new Dictionary<String, Object>(field);

            WidthRequest = width;
            HeightRequest = height;
            UpdateContent(field);
        }

        // ===================
        public void UpdateContent(Dictionary<String, Object> field)
        {
            Content = new Dictionary<String, Object>(field);
            // Removing old children first lets repeated calls rebuild the card instead of stacking
            // views on top of each other.
            Children.Clear();
            List<RCellObject> CellObjects = new List<RCellObject>();
            List<RCellObject> RightObjects = new List<RCellObject>();

            // Zero rectangles stand for absent parts; later sizes subtract rightRectangle.Width or
            // Height, so a missing right area adds no offset.
            Rectangle imageBorder = new Rectangle(0, 0, 0, 0);
            Rectangle textRectangle = new Rectangle(0, 0, 0, 0);
            Rectangle detailRectangle = new Rectangle(0, 0, 0, 0);
            Rectangle rightRectangle = new Rectangle(0, 0, 0, 0);

            // ========
            field["caption"] = Tools.DicValueString(field, "caption").Trim();
            field["detail"] = Tools.DicValueString(field, "detail").Trim();

            double step = 10;
            // The content frame is inset by two steps (20) on each side; with a 300 by 120 card it
            // is (20, 20, 260, 80).
            Rectangle Frame = new Rectangle(step * 2, step * 2, WidthRequest - step * 4, HeightRequest - step * 4);
            double h = 0;

            // Горизонтальное _
            if (gHorisontal)
            {
                // Left offset of caption and detail: 50 when only a rating is present, raised to
                // 60 when an image is present.
                double leftImageSize = 0;

                // Ширина разделителя для правой верхней части со скидкой
                double rigthHeaderSize = 0;
                if (Tools.DicValueString(field, "rating") != "")
                {
                    leftImageSize = 50;
                }

                // Картинка
                if (Tools.DicValueString(field, "image") != "")
                {
                    if (Tools.DicValueString(field, "rating") != "")
                    {
                        // With a rating the image drops 20 down to leave room above it; with the
                        // 260 by 80 frame it becomes (20, 40, 50, 60).
                        imageBorder = new Rectangle(Frame.Left, Frame.Top + 20, 50, Frame.Height - 20);
                    }
                    else
                    {
                        imageBorder = new Rectangle(Frame.Left, Frame.Top, 50, Frame.Height);
                    }
                    leftImageSize = 60;
                }

                // Ширина разделителя для правой верхней части со скидкой
                if (Tools.DicValueString(field, "discount") != "")
                {
                    rigthHeaderSize = 50;
                }

                // Заголовок
                Size textSize = PlatformApp.StringSize(Tools.DicValueString(field, "caption"), "bold", Tools.lFontSmall, Frame.Width - leftImageSize - rigthHeaderSize);
                textRectangle = new Rectangle(Frame.Left + leftImageSize, Frame.Top + h, textSize.Width, textSize.Height);
                h = h + textSize.Height;

                // Правая область
                if (Tools.DicValueString(field, "right") != "")
                {
                    // The badge takes the right half of the frame less 20, pinned to the bottom at
                    // 60 high; for the 260 by 80 frame that is X 280 - 130 + 20 = 170, Y 100 - 60
                    // = 40, width 110.
                    rightRectangle = new Rectangle(Frame.Right - Frame.Width / 2 + step * 2, Frame.Bottom - 60, Frame.Width / 2 - (step * 2), 60);
                }

                // Детальное описание вместе с картинкой
                if (Tools.DicValueString(field, "image") != "")
                {
                    // The detail fills what is left between the left offset and the badge, less
                    // 20; for the example with an image that is 260 - 20 - 110 - 60 = 70 wide.
                    detailRectangle = new Rectangle(Frame.Left + leftImageSize, Frame.Top + h, Frame.Width - step * 2 - rightRectangle.Width - leftImageSize, Frame.Height - h);
                }
                else
                {
                    detailRectangle = new Rectangle(Frame.Left, Frame.Top + h, Frame.Width - step * 2 - rightRectangle.Width, Frame.Height - h);
                }
            }

            // Вертикальное |
            else
            {
                // Доступное место вверху
                if (Tools.DicValueString(field, "rating") != "" || Tools.DicValueString(field, "discount") != "")
                {
                    // A rating or discount reserves a 50-high strip at the top, so every later
                    // part starts below it.
                    h = 50;
                }

                // Картинка
                if (Tools.DicValueString(field, "image") != "")
                {
                    // The image is square, as wide as the frame, and h then advances by that width
                    // plus one step.
                    imageBorder = new Rectangle(Frame.Left, Frame.Top + h, Frame.Width, Frame.Width);
                    h = h + imageBorder.Height + step;
                }

                // Заголовок
                if (Tools.DicValueString(field, "caption") != "")
                {
                    Size textSize = PlatformApp.StringSize(Tools.DicValueString(field, "caption"), Tools.DicValueString(field, "captionstyle"), Tools.lFontSmall, Frame.Width);
                    // The caption is centred horizontally within the frame at its measured width.
                    textRectangle = new Rectangle(Frame.Left + (Frame.Width - textSize.Width) / 2, Frame.Top + h, textSize.Width, textSize.Height);
                    h = h + textSize.Height;
                }

                // Правая область
                if (Tools.DicValueString(field, "right") != "")
                {
                    // In vertical mode the badge spans the full frame width, 60 high, at the
                    // bottom.
                    rightRectangle = new Rectangle(Frame.Left, Frame.Bottom - 60, Frame.Width, 60);
                }
                
                // Детальное описание
                detailRectangle = new Rectangle(Frame.Left, Frame.Top + h, Frame.Width, Frame.Height - h - rightRectangle.Height - step);
            }

            // Рамка
            if (Tools.DicValueString(field, "type") != "VIN")
            {
                // The rounded background is added first so everything else draws above it; cards
                // whose type is VIN get none.
                ShadowFrame fon = new ShadowFrame();
                fon.ShadowBorderFor = 8;
                fon.BackgroundColor = Tools.ColorRenlevexBackground;
                fon.FrameColor = "FFFFFF";
                fon.ShadowColor = Utils.ColorDarker("FFFFFF", 10);
                fon.ShadowOffsetX = 0;
                fon.ShadowOffsetY = 0;
                fon.HasShadow = false;
                fon.ShadowRadius = 8;
                fon.CornerRadius = 20;
                // Bounds start at step minus the shadow border (10 - 8 = 2), so the background
                // reaches 8 past the 10 inset on every side: width W - 20 + 16.
                SetLayoutBounds(fon, new Rectangle(step - fon.ShadowBorderFor, step - fon.ShadowBorderFor, WidthRequest - step * 2 + fon.ShadowBorderFor * 2, HeightRequest - step * 2 + fon.ShadowBorderFor * 2));
                Children.Add(fon);
            }

            // Правая область
            if (Tools.DicValueString(field, "right") != "")
            {
                Xamarin.Forms.Frame pravaFrame = new Xamarin.Forms.Frame();
                pravaFrame.CornerRadius = 15;
                pravaFrame.BackgroundColor = Color.FromHex(Tools.ColorRenlevexButtonGray);
                if (Tools.DicValueString(field, "rightbackgroundcolor") != "")
                    pravaFrame.BackgroundColor = Color.FromHex(Tools.DicValueString(field, "rightbackgroundcolor"));
                pravaFrame.HasShadow = false;
                AbsoluteLayout.SetLayoutBounds(pravaFrame, rightRectangle);
                Children.Add(pravaFrame);

                TextAlignment valLayout = TextAlignment.Center;
                // Without rightdetail the value label fills the whole badge, vertically centred.
                Rectangle valRect = new Rectangle(rightRectangle.Location, rightRectangle.Size);
                Rectangle detRect = new Rectangle(rightRectangle.Location, rightRectangle.Size);

                if (Tools.DicValueString(field, "rightdetail") != "")
                {
                    // With rightdetail the badge is split into halves: the value sits at the
                    // bottom of the top half and the detail at the top of the lower half, so the
                    // two lines meet in the middle.
                    valRect = new Rectangle(rightRectangle.Location, new Size(rightRectangle.Width, rightRectangle.Height / 2));
                    detRect = new Rectangle(rightRectangle.X, rightRectangle.Top + rightRectangle.Height / 2, rightRectangle.Width, rightRectangle.Height / 2);
                    valLayout = TextAlignment.End;
                }

                RLabel valLabel = new RLabel();
                valLabel.VerticalTextAlignment = valLayout;
                valLabel.HorizontalTextAlignment = TextAlignment.Center;
                valLabel.TextColor = Color.Black;
                if (Tools.DicValueString(field, "rightcolor") != "")
                    valLabel.TextColor = Color.FromHex(Tools.DicValueString(field, "rightcolor"));
                valLabel.Text = Tools.DicValueString(field, "right");
                valLabel.FontSize = Tools.FontSizeFromStyle(Tools.DicValueString(field, "rightstyle"));
                valLabel.FontAttributes = Tools.FontAttributesFromStyle(Tools.DicValueString(field, "rightstyle"));
                AbsoluteLayout.SetLayoutBounds(valLabel, valRect);
                Children.Add(valLabel);

                if (Tools.DicValueString(field, "rightdetail") != "")
                {
                    RLabel restLabel = new RLabel();
                    restLabel.VerticalTextAlignment = TextAlignment.Start;
                    restLabel.HorizontalTextAlignment = TextAlignment.Center;
                    restLabel.TextColor = Color.Black;
                    restLabel.Text = Tools.DicValueString(field, "rightdetail");
                    restLabel.FontSize = Tools.FontSizeFromStyle(Tools.DicValueString(field, "rightdetailstyle")); ;
                    restLabel.FontAttributes = Tools.FontAttributesFromStyle(Tools.DicValueString(field, "rightdetailstyle"));
                    AbsoluteLayout.SetLayoutBounds(restLabel, detRect);
                    Children.Add(restLabel);
                }
            }

            // Картинка
            if (Tools.DicValueString(field, "image") != "")
            {
                Image image = new Image();
                // CorrectUrl is given the image value and true before being used as the image
                // source.
                image.Source = Tools.CorrectUrl(Tools.DicValueString(field, "image"), true);
                AbsoluteLayout.SetLayoutBounds(image, imageBorder);
                Children.Add(image);
            }

            // Заголовок
            if (Tools.DicValueString(field, "caption") != "")
            {
                RLabel text = new RLabel();
                text.FontAttributes = Tools.FontAttributesFromStyle(Tools.DicValueString(field, "captionstyle"));
                text.FontSize = Tools.FontSizeFromStyle(Tools.DicValueString(field, "captionstyle"));
                text.VerticalTextAlignment = TextAlignment.Start;
                // Horizontal cards keep the label default alignment unless captionalign overrides
                // it; vertical cards default to centred.
                if (!gHorisontal) text.HorizontalTextAlignment = TextAlignment.Center;
                if (Tools.DicValueString(field, "captionalign") != "")
                    text.HorizontalTextAlignment = Tools.TextAlignmentFromString(Tools.DicValueString(field, "captionalign"));
                text.TextColor = Color.Black;
                text.Text = Tools.DicValueString(field, "caption");
                AbsoluteLayout.SetLayoutBounds(text, textRectangle);
                Children.Add(text);
            }

            // Детальное описание
            if (Tools.DicValueString(field, "detail") != "")
            {
                RLabel text1 = new RLabel();
                if (!gHorisontal) text1.HorizontalTextAlignment = TextAlignment.Center;
                if (Tools.DicValueString(field, "detailalign") != "")
                    text1.HorizontalTextAlignment = Tools.TextAlignmentFromString(Tools.DicValueString(field, "detailalign"));
                text1.FontSize = Tools.FontSizeFromStyle(Tools.DicValueString(field, "detailstyle"));
                text1.VerticalTextAlignment = TextAlignment.Start;
                text1.TextColor = Color.Gray;
                // Detail text is gray unless detailcolor supplies a hex colour.
                if (Tools.DicValueString(field, "detailcolor") != "")
                    text1.TextColor = Color.FromHex(Tools.DicValueString(field, "detailcolor"));
                text1.Text = Tools.DicValueString(field, "detail");
                AbsoluteLayout.SetLayoutBounds(text1, detailRectangle);
                Children.Add(text1);
            }

            // Область нижнего слоя
            RLabel downLabel = new RLabel();
            downLabel.BackgroundColor = Color.Transparent;
            downLabel.Text = "";
            // The field dictionary as JSON is kept on the label's ClassId, so the card's data can
            // be read back from the view.
            downLabel.ClassId = Utils.JsonFromObject(field, false);
            // Without a callback the overlay is still added but has no tap handler, so the card
            // does nothing when tapped.
            if (MainAction != null)
            {
                TapGestureRecognizer tapLayout = new TapGestureRecognizer();
                tapLayout.Tapped += (o, e) =>
                {
                    MainAction(Key);
                };
                downLabel.GestureRecognizers.Add(tapLayout);
            }
            AbsoluteLayout.SetLayoutBounds(downLabel, new Rectangle(0, 0, WidthRequest, HeightRequest));
            Children.Add(downLabel);
        }

        /// <summary>
        /// Handler signature for an event; it forwards Key to MainAction without a null check.
        /// </summary>
        private void den(object o, EventArgs e)
        {
            MainAction(Key);
        }
    }
}
