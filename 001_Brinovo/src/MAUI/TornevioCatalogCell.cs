/*
 * Builds one catalog card from a dictionary of string fields: the keys present decide which parts
 * the card shows, such as an image, caption, detail text, rating or discount space and a
 * right-hand button block. UpdateContent first works out a rectangle for each part, with different
 * rules for horizontal and vertical cards. It then adds the views in a fixed stacking order: white
 * backing, button block, image, caption, detail and a transparent tap layer. The constructor
 * stores the key, tap action and orientation and sets the requested size before calling
 * UpdateContent, because every rectangle is computed from WidthRequest and HeightRequest.
 */
using System;
using System.Collections.Generic;

namespace Brinovo
{
    public class TornevioCatalogCell : AbsoluteLayout
    {
        /// <summary>
        /// Identifier passed back to MainAction when the card is tapped.
        /// </summary>
        public string Key;
        /// <summary>
        /// Read when UpdateContent builds the tap layer; if it is null then, the card gets no tap
        /// handler.
        /// </summary>
        public Action<string> MainAction;
        /// <summary>
        /// Copy of the last dictionary given to UpdateContent, taken before caption and detail are
        /// trimmed.
        /// </summary>
        public Dictionary<string, object> Content;
        /// <summary>
        /// True for horizontal cards, where the image sits at the left; false stacks the parts top
        /// to bottom and centres the text.
        /// </summary>
        private bool gHorisontal;

        public TornevioCatalogCell(string key, Dictionary<string, object> field, StackOrientation orientation, double width, double height, Action<string> act)
        {
            Key = key;
            MainAction = act;
            gHorisontal = orientation == StackOrientation.Horizontal;

            // UpdateContent replaces this copy straight away.
            Content = new Dictionary<string, object>(field);

            // These must be set before UpdateContent runs, since all part rectangles are derived
            // from them.
            WidthRequest = width;
            HeightRequest = height;

            UpdateContent(field);
        }

        public void UpdateContent(Dictionary<string, object> field)
        {
            // The copy is made before the trim below, so Content keeps the raw caption and detail
            // while the caller's dictionary is changed in place.
            Content = new Dictionary<string, object>(field);
            // Rebuilding from scratch lets the method be called again with new data without
            // leaving old views behind.
            Children.Clear();

            List<Common.SCellObject> LeftSequence = new List<Common.SCellObject>();
            List<Common.SCellObject> RightSequence = new List<Common.SCellObject>();

            // Zero rectangles stand for absent parts; a zero-height discountArea adds nothing to
            // the detail height sums below.
            Rect imageArea = new Rect(0, 0, 0, 0);
            Rect containArea = new Rect(0, 0, 0, 0);
            Rect detailArea = new Rect(0, 0, 0, 0);
            Rect discountArea = new Rect(0, 0, 0, 0);

            // Caption and detail are trimmed so that text made only of whitespace counts as empty
            // in the checks further down.
            field["caption"] = Common.Utils.DicValueString(field, "caption", "").Trim();
            field["detail"] = Common.Utils.DicValueString(field, "detail", "").Trim();

            double margin = 10;
            // Content is inset by two margins on each side, one outside the backing frame and one
            // inside it; a 300x200 card gives cellArea (20, 20, 260, 160).
            Rect cellArea = new Rect(margin * 2, margin * 2, WidthRequest - margin * 4, HeightRequest - margin * 4);
            double y = 0;

            if (gHorisontal)
            {
                // xleft and xright are the widths kept free for the left column (rating or image)
                // and the right column (discount) beside the caption.
                double xleft = 0;
                double xright = 0;
                if (Common.Utils.DicValueString(field, "rating", "") != "")
                {
                    xleft = 50;
                }
                if (Common.Utils.DicValueString(field, "image", "") != "")
                {
                    if (Common.Utils.DicValueString(field, "rating", "") != "")
                    {
                        // With a rating, the image drops 20 units to leave room above it; with
                        // 300x200, imageArea is (20, 40, 50, 140).
                        imageArea = new Rect(cellArea.Left, cellArea.Top + 20, 50, cellArea.Height - 20);
                    }
                    else
                    {
                        imageArea = new Rect(cellArea.Left, cellArea.Top, 50, cellArea.Height);
                    }
                    // A 50-wide image plus a 10-unit gap; this replaces the rating's 50.
                    xleft = 60;
                }
                if (Common.Utils.DicValueString(field, "discount", "") != "")
                {
                    xright = 50;
                }

                // The caption is measured in bold at the width left between the columns, e.g. 260
                // - 60 - 50 = 150, so its height can push the detail text down.
                System.Drawing.Size caption = Common.PlatformApp.StringSize(Common.Utils.DicValueString(field, "caption", ""), "bold", Common.Tools.lFontSmall, cellArea.Width - xleft - xright);
                containArea = new Rect(cellArea.Left + xleft, cellArea.Top + y, caption.Width, caption.Height);

                y = y + caption.Height;

                if (Common.Utils.DicValueString(field, "right", "") != "")
                {
                    // The button block takes half the width less two margins at the bottom right;
                    // for 260x160 it is (170, 120, 110, 60).
                    discountArea = new Rect(cellArea.Right - (cellArea.Width / 2 - margin * 2), cellArea.Bottom - 60, cellArea.Width / 2 - margin * 2, 60);
                }
                if (Common.Utils.DicValueString(field, "image", "") != "")
                {
                    // Detail starts under the caption and, in that example, is 260 - 20 - 110 - 60
                    // = 70 wide, so it does not run under the button block.
                    detailArea = new Rect(cellArea.Left + xleft, cellArea.Top + y, cellArea.Width - margin * 2 - discountArea.Width - xleft, cellArea.Height - y);
                }
                else
                {
                    detailArea = new Rect(cellArea.Left, cellArea.Top + y, cellArea.Width - margin * 2 - discountArea.Width, cellArea.Height - y);
                }
            }
            else
            {
                // Vertical cards keep a 50-unit band at the top whenever a rating or discount is
                // present.
                if (Common.Utils.DicValueString(field, "rating", "") != "" || Common.Utils.DicValueString(field, "discount", "") != "")
                {
                    y = 50;
                }

                if (Common.Utils.DicValueString(field, "image", "") != "")
                {
                    // The image is square, as wide as the cell, e.g. 160x160 starting at y 70 when
                    // the band is present, after which y becomes 50 + 160 + 10 = 220.
                    imageArea = new Rect(cellArea.Left, cellArea.Top + y, cellArea.Width, cellArea.Width);
                    y = y + imageArea.Height + margin;
                }

                if (Common.Utils.DicValueString(field, "caption", "") != "")
                {
                    System.Drawing.Size caption = Common.PlatformApp.StringSize(Common.Utils.DicValueString(field, "caption", ""), Common.Utils.DicValueString(field, "captionstyle", ""), Common.Tools.lFontSmall, cellArea.Width);
                    // The caption is measured with its own style and centred horizontally within
                    // the cell.
                    containArea = new Rect(cellArea.Left + (cellArea.Width - caption.Width) / 2, cellArea.Top + y, caption.Width, caption.Height);
                    y = y + caption.Height;
                }
                if (Common.Utils.DicValueString(field, "right", "") != "")
                {
                    discountArea = new Rect(cellArea.Left, cellArea.Bottom - 60, cellArea.Width, 60);
                }

                // Detail fills what is left between the caption and the button block, less one
                // margin.
                detailArea = new Rect(cellArea.Left, cellArea.Top + y, cellArea.Width, cellArea.Height - y - discountArea.Height - margin);
            }

            // подложка
            if (Common.Utils.DicValueString(field, "type", "") != "VIN")
            {
                // Cards of type VIN get no backing frame.
                var sFrame = new Common.SFrame(0, 10, 20);
                sFrame.FrameColor = "FFFFFF";
                // The frame is inset by one margin and grown by its border width on each side, so
                // its border sits around that inset rectangle.
                SetLayoutBounds(sFrame, new Rect(margin - sFrame.BorderWidth, margin - sFrame.BorderWidth, WidthRequest - margin * 2 + sFrame.BorderWidth * 2, HeightRequest - margin * 2 + sFrame.BorderWidth * 2));
                Children.Add(sFrame);
            }

            if (Common.Utils.DicValueString(field, "right", "") != "")
            {
                // подложка для кнопки
                Frame frame = new Frame();
                frame.CornerRadius = 15;
                // Gray is the default button colour; rightbackgroundcolor replaces it when given.
                frame.BackgroundColor = Color.FromArgb(Common.Tools.ColorRenlevexButtonGray);
                frame.BorderColor = Color.FromArgb("00000000");
                if (Common.Utils.DicValueString(field, "rightbackgroundcolor", "") != "")
                {
                    frame.BackgroundColor = Color.FromArgb(Common.Utils.DicValueString(field, "rightbackgroundcolor", ""));
                }
                frame.HasShadow = false;

                SetLayoutBounds(frame, discountArea);
                Children.Add(frame);

                TextAlignment h = TextAlignment.Center;
                Rect discountTextArea = new Rect(discountArea.Location, discountArea.Size);
                Rect discountTextAreaDetail = new Rect(discountArea.Location, discountArea.Size);
                // With a rightdetail line the block splits into top and bottom halves; the main
                // text aligns to the bottom of the top half so it sits next to the detail line.
                if (Common.Utils.DicValueString(field, "rightdetail", "") != "")
                {
                    discountTextArea = new Rect(discountArea.Location, new Size(discountArea.Width, discountArea.Height / 2));
                    discountTextAreaDetail = new Rect(discountArea.X, discountArea.Top + discountArea.Height / 2, discountArea.Width, discountArea.Height / 2);
                    h = TextAlignment.End;
                }

                // Текст кнопки
                Label discountText = new Label();
                // Auto scaling is turned off so the system font scale cannot make the text outgrow
                // the rectangles computed above.
                discountText.FontAutoScalingEnabled = false;

                discountText.VerticalTextAlignment = h;
                discountText.HorizontalTextAlignment = TextAlignment.Center;
                discountText.TextColor = Color.FromArgb("000000");
                if (Common.Utils.DicValueString(field, "rightcolor", "") != "")
                {
                    discountText.TextColor = Color.FromArgb(Common.Utils.DicValueString(field, "rightcolor", ""));
                }
                discountText.Text = Common.Utils.DicValueString(field, "right", "");

                // One rightstyle string sets both size and weight.
                discountText.FontSize = Common.Tools.FontSizeFromStyle(Common.Utils.DicValueString(field, "rightstyle", ""));
                discountText.FontAttributes = Common.Tools.FontAttributesFromStyle(Common.Utils.DicValueString(field, "rightstyle", ""));

                SetLayoutBounds(discountText, discountTextArea);
                Children.Add(discountText);

                // деталка кнопки 
                if (Common.Utils.DicValueString(field, "rightdetail", "") != "")
                {
                    Label discountDetail = new Label();
                    discountDetail.FontAutoScalingEnabled = false;

                    discountDetail.VerticalTextAlignment = TextAlignment.Start;
                    discountDetail.HorizontalTextAlignment = TextAlignment.Center;
                    discountDetail.TextColor = Color.FromArgb("000000");
                    discountDetail.Text = Common.Utils.DicValueString(field, "rightdetail", "");

                    discountDetail.FontSize = Common.Tools.FontSizeFromStyle(Common.Utils.DicValueString(field, "rightdetailstyle", ""));
                    discountDetail.FontAttributes = Common.Tools.FontAttributesFromStyle(Common.Utils.DicValueString(field, "rightdetailstyle", ""));

                    SetLayoutBounds(discountDetail, discountTextAreaDetail);
                    Children.Add(discountDetail);
                }
            }

            if (Common.Utils.DicValueString(field, "image", "") != "")
            {
                Image imageImage = new Image();
                // The image URL goes through CorrectUrl and the result is cast to ImageSource.
                imageImage.Source = (ImageSource)Common.Tools.CorrectUrl(Common.Utils.DicValueString(field, "image", ""), true);

                SetLayoutBounds(imageImage, imageArea);
                Children.Add(imageImage);
            }

            if (Common.Utils.DicValueString(field, "caption", "") != "")
            {
                Label captionLabel = new Label();
                captionLabel.FontAutoScalingEnabled = false;

                captionLabel.FontAttributes = Common.Tools.FontAttributesFromStyle(Common.Utils.DicValueString(field, "captionstyle", ""));

                captionLabel.FontSize = Common.Tools.FontSizeFromStyle(Common.Utils.DicValueString(field, "captionstyle", ""));
                captionLabel.VerticalTextAlignment = TextAlignment.Start;

                // Vertical cards centre the caption by default; captionalign overrides that in
                // both orientations.
                if (!gHorisontal)
                {
                    captionLabel.HorizontalTextAlignment = TextAlignment.Center;
                }
                if (Common.Utils.DicValueString(field, "captionalign", "") != "")
                {
                    captionLabel.HorizontalTextAlignment = Common.Tools.TextAlignmentFromString(Common.Utils.DicValueString(field, "captionalign", ""));
                }

                captionLabel.TextColor = Color.FromArgb("000000");
                captionLabel.Text = Common.Utils.DicValueString(field, "caption", "");

                // containArea is zero-sized when a vertical card has no caption, but this block is
                // skipped then.
                SetLayoutBounds(captionLabel, containArea);
                Children.Add(captionLabel);
            }
            if (Common.Utils.DicValueString(field, "detail", "") != "")
            {
                Label detailLabel = new Label();
                detailLabel.FontAutoScalingEnabled = false;

                if (!gHorisontal)
                {
                    detailLabel.HorizontalTextAlignment = TextAlignment.Center;
                }
                if (Common.Utils.DicValueString(field, "detailalign", "") != "")
                {
                    detailLabel.HorizontalTextAlignment = Common.Tools.TextAlignmentFromString(Common.Utils.DicValueString(field, "detailalign", ""));
                }

                detailLabel.FontSize = Common.Tools.FontSizeFromStyle(Common.Utils.DicValueString(field, "detailstyle", ""));
                detailLabel.VerticalTextAlignment = TextAlignment.Start;
                // Detail text is gray unless detailcolor gives another colour.
                detailLabel.TextColor = Color.FromArgb("888888");

                if (Common.Utils.DicValueString(field, "detailcolor", "") != "")
                {
                    detailLabel.TextColor = Color.FromArgb(Common.Utils.DicValueString(field, "detailcolor", ""));
                }

                detailLabel.Text = Common.Utils.DicValueString(field, "detail", ""); 

                SetLayoutBounds(detailLabel, detailArea);
                Children.Add(detailLabel);
            }

            // A transparent, empty label covering the whole card is added last so that it is on
            // top and receives every tap, whatever parts are shown.
            Label btn = new Label();
            btn.FontAutoScalingEnabled = false;
            btn.BackgroundColor = Color.FromArgb("00000000");
            btn.Text = "";
            // The card's data is serialised as JSON into ClassId, so the data can be read back
            // from the tap layer.
            btn.ClassId = Common.Utils.JsonFromObject(field, false);

            if (MainAction != null)
            {
                var gt = new TapGestureRecognizer();
                gt.Tapped += (s, e) =>
                {
                    MainAction(Key);
                };
                btn.GestureRecognizers.Add(gt);
            }
            SetLayoutBounds(btn, new Rect(0, 0, WidthRequest, HeightRequest));
            Children.Add(btn);
        }
    }
}
