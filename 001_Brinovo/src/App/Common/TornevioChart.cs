/*
 * Draws a donut or bar chart on a MAUI canvas from a list of values, with horizontal scrolling for
 * bar charts that are wider than the view. TornevioChart places a TornevioChartBody (a
 * GraphicsView) under a horizontal ScrollView whose empty content exists only to give the scroll
 * range. Scrolling passes ScrollX to the body, which stores it negated as the drawable's gLeft and
 * redraws. After each draw the drawable fires OnDraw, which sends gContentWidth back so the scroll
 * content's width matches the chart's width. Values added through AddValue appear only after
 * Repaint or another invalidation.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Point = Microsoft.Maui.Graphics.Point;
using System;
using System.Collections.Generic;
using Size = System.Drawing.Size;

namespace Common
{
    internal class TornevioChartDraw : IDrawable
    {
        /// <summary>
        /// Hex colour string parsed on every draw; the donut also uses it to fill its centre hole.
        /// </summary>
        public string gBackColor="FFFFFF";
        public List<TornevioChartValue> gData;

        public TornevioChartType gType;
        public Point startMovePoint;
        /// <summary>
        /// Horizontal offset of the bar chart in pixels; ScrollTo sets it to the negated scroll
        /// position, and DrawChartBar overwrites it to centre the bars when they all fit.
        /// </summary>
        public double gLeft;
        public double gTop;
        /// <summary>
        /// Width of the drawn content, updated during drawing and read by OnDraw afterwards.
        /// </summary>
        public double gContentWidth;

        public Action OnDraw;

        /// <summary>
        /// Fills the background, draws the chart for gType, then fires OnDraw last, so the content
        /// width it reports comes from this pass.
        /// </summary>
        public void Draw(ICanvas canvas, RectF dirtyRect)
        {

            Microsoft.Maui.Graphics.Color bgcolor = Microsoft.Maui.Graphics.Color.FromArgb(gBackColor);
            canvas.FillColor = bgcolor;
            canvas.FillRectangle(dirtyRect);


            if (gType == TornevioChartType.Donut)
                DrawChartDonut(canvas, gData, dirtyRect.Width, dirtyRect.Height, gBackColor);

            if (gType == TornevioChartType.Bar)
                DrawChartBar(canvas, gData, dirtyRect.Width, dirtyRect.Height);

            if (OnDraw != null)
                OnDraw();

        }

        /// <summary>
        /// Slices start at 0 degrees and advance by each slice's rounded whole-degree size; for
        /// example, values 1 and 3 give 90 and 270 degrees.
        /// </summary>
        private void DrawChartDonut (ICanvas canvas, List<TornevioChartValue> data, double width, double height, string backcolor)
        {
            double sum = 0;
            foreach (TornevioChartValue v in data)
            {
                sum += v.value;
            }

            // A zero or negative total draws nothing and leaves gContentWidth unchanged.
            if (sum <= 0) return;

            // The radius comes from width alone at 80% of half the width; a width of 300 gives a
            // radius of 120.
            double radius = 0.8 * width / 2;
            Rect rectangle = new Rect(width / 2 - radius, height / 2 - radius, width / 2 + radius, height / 2 + radius);

            int angel = 0;
            foreach (TornevioChartValue v in data)
            {
                // Non-positive values draw no slice and do not advance the angle, but they are
                // still included in the sum.
                if (v.value <= 0) continue;

                int partAngel = (int)Math.Round((v.value / sum) * 360);
                Microsoft.Maui.Graphics.Color color = Microsoft.Maui.Graphics.Color.FromArgb(v.color);
                canvas.FillColor = color;

                PathF path = new PathF();
                path.MoveTo((float)width / 2, (float)height / 2);
                float x1 = (float)(width / 2 - radius);
                float y1 = (float)(height / 2 - radius); 
                float x2 = (float)(width / 2 + radius);
                float y2 = (float)(height / 2 + radius);
                path.AddArc(x1, y1, x2, y2, angel, angel + partAngel, false);
                path.LineTo((float)width / 2, (float)height / 2);
                path.Close();
                canvas.FillPath(path);

                // A single slice of 360 degrees has the same start and end angle modulo 360, so
                // the full circle is also filled directly.
                if (partAngel == 360)
                    canvas.FillEllipse(new Rect(width / 2 - radius, height / 2 - radius, radius * 2, radius * 2));

                // Only slices wider than 10 degrees get a percentage label.
                if (partAngel > 10)
                {
                    string s = (v.value / sum * 100).ToString("# ##0") + "%";
                    Size s1 = PlatformApp.StringSize(s, "bold", 12, 1000);
                    // The label is centred 15 px outside the rim at the slice's mid-angle. The
                    // angle is negated because canvas y grows downward. A slice from 0 to 90 has
                    // its mid-angle at 45, which puts the label up and to the right of the centre.
                    int ccx = (int)(width / 2 + (Math.Cos((angel + partAngel / 2) * -1.0 / 180 * Math.PI) * (radius + 15.0)));
                    int ccy = (int)(height / 2 + (Math.Sin((angel + partAngel / 2) * -1.0 / 180 * Math.PI) * (radius + 15.0)));
                    color = Microsoft.Maui.Graphics.Color.FromArgb(v.labelcolor);
                    canvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;
                    canvas.FontColor = color;
                    canvas.DrawString(s, ccx - s1.Width / 2, ccy - s1.Height / 2, s1.Width, s1.Height, HorizontalAlignment.Left, VerticalAlignment.Top);
                }


                angel += partAngel;
            }


            Microsoft.Maui.Graphics.Color backColor = Microsoft.Maui.Graphics.Color.FromArgb(backcolor);
            canvas.FillColor = backColor;
            // The hole's diameter is 30% of the width; at a width of 300 this gives a 90 px hole
            // inside a 240 px donut.
            canvas.FillEllipse(new Rect(width / 2 - width / 2 * 0.3, height / 2 - width / 2 * 0.3, width / 2 * 0.6, width / 2 * 0.6));

            // A donut never scrolls, because its content width equals the view width.
            gContentWidth = width;
        }

        private void DrawChartBar(ICanvas canvas, List<TornevioChartValue> data, float width, float height)
        {

            // An empty list shows a grey placeholder message and returns without changing
            // gContentWidth.
            if (data.Count == 0)
            {
                string s = "Нет данных";
                Size s1 = PlatformApp.StringSize(s, "", 14, 1000);
                Microsoft.Maui.Graphics.Color color = Microsoft.Maui.Graphics.Color.FromArgb("888888");
                canvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;
                canvas.FontColor = color;
                canvas.DrawString(s, (width - s1.Width) / 2, 10 + s1.Height, s1.Width, s1.Height, HorizontalAlignment.Left, VerticalAlignment.Top);
                return;
            }

            double max = 0;
            foreach (TornevioChartValue v in data)
                if (max < v.value) max = v.value;

            int bottomMarginText = 5;

            // When every value is 0 or less, no bars are drawn, but the content width is raised to
            // at least the view width.
            if (max <= 0)
            {
                if (gContentWidth < width)
                    gContentWidth = width;
                return;
            }

            int maxWidthXLabel = 0;
            int maxWidthLabel = 0;
            int maxHeightTextLabel = 0;
            Size l = new Size(0, 0);
            // Labels are drawn rotated by -90 degrees, so the widest x-label and the widest value
            // label set how much vertical space is reserved below and above the bars.
            foreach (TornevioChartValue v in data)
            {
                l = PlatformApp.StringSize(v.xlabel, "", 12, 1000);
                if (maxWidthXLabel < l.Width) maxWidthXLabel = l.Width;
                if (maxHeightTextLabel < l.Height) maxHeightTextLabel = l.Height;


                l = PlatformApp.StringSize(v.label, "", 12, 1000);
                if (maxWidthLabel < l.Width) maxWidthLabel = l.Width;
                if (maxHeightTextLabel < l.Height) maxHeightTextLabel = l.Height;

            }

            maxWidthXLabel += bottomMarginText;
            maxWidthLabel += bottomMarginText;

            // The bars' baseline is 20 px plus the longest x-label above the bottom edge.
            int bottom = (int)(height - 20 - maxWidthXLabel);

            // The bar width is twice the height of the last label measured. When the tallest label
            // is at least as tall as a bar is wide, labels go only on every n-th bar; a tallest
            // label of 30 with w = 28 gives n = 2.
            int w = l.Height * 2;
            int n = 1;
            if (w <= maxHeightTextLabel) n = maxHeightTextLabel / w + 1;

            // When all bars fit, they are centred. For example, a width of 300 with 5 bars of 28
            // px gives gLeft = 80.
            if (w * data.Count < width)
                gLeft = (width - w * data.Count) / 2;

            // If gLeft is exactly 1000000 and the bars overflow, the bars are placed so that the
            // last bar ends 20 px before the right edge.
            if (gLeft == 1000000 && (w * gData.Count) > width)
                gLeft = width - w * gData.Count - 20;

            for (int i = 1; i <= data.Count; i++)
            {
                TornevioChartValue v = data[i - 1];

                Microsoft.Maui.Graphics.Color color = Microsoft.Maui.Graphics.Color.FromArgb(v.color);

                // The centre of bar i is w*i - w/2 + gLeft; with w 28 and gLeft 80, bar 1 is
                // centred at 94. Bars that are wholly outside the view are skipped.
                int centerX = (int)((w * i) - w / 2 + gLeft);
                if (centerX - w / 2 > width || (centerX + w / 2) < 0)
                    continue;

                // The largest value fills the full height left after the 30 px margin and both
                // label reserves.
                int h = (int)(v.value / max * (height - 30 - maxWidthXLabel - maxWidthLabel));

                canvas.FillColor = color;
                // The bar is inset 1 px on each side, which leaves a 2 px gap between neighbouring
                // bars.
                canvas.FillRectangle(new Rect(centerX - w / 2 + 1, bottom - h, w - 2, h));
                if (i % n == 0)
                {
                    // After rotating by -90 degrees about the bar's foot, negative local x points
                    // down. The x-label therefore lies below the baseline and reads upward.
                    canvas.SaveState();
                    canvas.Translate(centerX, bottom);
                    canvas.Rotate(-90);
                    l = PlatformApp.StringSize(v.xlabel, "", 12, 1000);
                    color = Microsoft.Maui.Graphics.Color.FromArgb(v.xlabelcolor);
                    canvas.FontColor = color;
                    canvas.DrawString(v.xlabel, -l.Width - bottomMarginText, -l.Height / 2, l.Width, l.Height, HorizontalAlignment.Left, VerticalAlignment.Top);
                    canvas.RestoreState();


                    // The value label starts bottomMarginText pixels above the top of the bar.
                    canvas.SaveState();
                    canvas.Translate(centerX, bottom - h);
                    canvas.Rotate(-90);

                    l = PlatformApp.StringSize(v.label, "", 12, 1000);

                    color = Microsoft.Maui.Graphics.Color.FromArgb(v.labelcolor);
                    canvas.FontColor = color;
                    canvas.DrawString(v.label, bottomMarginText, -l.Height / 2, l.Width, l.Height, HorizontalAlignment.Left, VerticalAlignment.Top);
                    canvas.RestoreState();
                }

            }

            // The total bar width, at least the view width, becomes the scroll content width
            // through OnDraw.
            gContentWidth = data.Count * w;
            if (gContentWidth < width)
                gContentWidth = width;
        }

        /// <summary>
        /// Sets the offsets to the drag origin plus the delta. gLeft is capped at 0, so the chart
        /// cannot move right of its starting position.
        /// </summary>
        public void Move(double dx, double dy)
        {
            gLeft = startMovePoint.X + dx;
            gTop = startMovePoint.Y + dy;
            Tools.DebugWriteLine($"Move: LEFT={gLeft.ToString()} dx={dx.ToString()}");

            if (gLeft > 0)
                gLeft = 0;

        }

    }


    public class TornevioChart : AbsoluteLayout
    {

        TornevioChartBody gBody;
        ScrollView gScrl;

        public TornevioChart(TornevioChartType tp, string backcolor, double width, double height)
        {
            gBody = new TornevioChartBody(tp, backcolor, width, height);
            gScrl = new ScrollView();
            gScrl.Orientation = ScrollOrientation.Horizontal;

            Children.Add(gBody);
            Children.Add(gScrl);

            gScrl.Content = new AbsoluteLayout();

            // Both children fill the layout on every resize. The ScrollView is added second, so it
            // lies over the body and receives the swipes.
            SizeChanged += (o, e) =>
            {
                SetLayoutBounds(gBody, new Microsoft.Maui.Graphics.Rect(0, 0, Bounds.Width, Bounds.Height));
                SetLayoutBounds(gScrl, new Microsoft.Maui.Graphics.Rect(0, 0, Bounds.Width, Bounds.Height));
            };

            gScrl.Scrolled += (o, e) =>
            {
                gBody.ScrollTo(gScrl.ScrollX);
            };

            // Each draw resizes the empty scroll content, which sets how far the ScrollView can
            // scroll.
            gBody.OnContentRedraw = (double w) =>
            {
                ((AbsoluteLayout)gScrl.Content).WidthRequest = w;
            };

            HeightRequest = height;
            WidthRequest = width;

        }

        public void AddValue(double value, string label, string color, string labelcolor, string xlabel = "", string xlabelcolor = "")
        {
            gBody.AddValue(value, label, color, labelcolor, xlabel, xlabelcolor);
        }

        public void Repaint()
        {
            gBody.Invalidate();
        }

        /// <summary>
        /// Scrolls without animation only when the content is wider than the chart; content of 600
        /// in a 300-wide view scrolls to 300.
        /// </summary>
        public void ScrollToEnd()
        {
            if (((AbsoluteLayout)gScrl.Content).WidthRequest > WidthRequest)
                gScrl.ScrollToAsync(((AbsoluteLayout)gScrl.Content).WidthRequest - this.WidthRequest, 0, false);
        }

    }


    public class TornevioChartBody : GraphicsView
    {

        Point gPoint;

        TornevioChartType gType;

        public Action<double>? OnContentRedraw;

        public TornevioChartBody(TornevioChartType tp, string backcolor, double width, double height)
        {
            TornevioChartDraw d = new TornevioChartDraw();
            d.gBackColor = backcolor;
            d.gType = tp;
            d.gData = new List<TornevioChartValue>();
            this.Drawable = d;
            this.WidthRequest = width;
            this.HeightRequest = height;

            // Reports the drawable's content width to the owner after every draw.
            d.OnDraw = () =>
            {
                if (OnContentRedraw != null)
                    OnContentRedraw(((TornevioChartDraw)this.Drawable).gContentWidth);
            };
        }

        /// <summary>
        /// Adds the value to the drawable's list; nothing is redrawn until Invalidate is called.
        /// </summary>
        public void AddValue(double value, string label, string color, string labelcolor, string xlabel = "", string xlabelcolor = "")
        {
            ((TornevioChartDraw)this.Drawable).gData.Add(new TornevioChartValue()
            {
                value = value,
                label = label,
                color = color,
                labelcolor = labelcolor,
                xlabel = xlabel,
                xlabelcolor = xlabelcolor
            });
        }

        public double ContentWidth()
        {
            return ((TornevioChartDraw)this.Drawable).gContentWidth;
        }

        /// <summary>
        /// The negated scroll position moves the bars left; a ScrollX of 120 gives gLeft = -120.
        /// </summary>
        public void ScrollTo (double left)
        {
            ((TornevioChartDraw)this.Drawable).gLeft = 0 - left;
            this.Invalidate();
        }
    }

}
