/*
 * Two Frame subclasses that only hold shadow and color settings as plain fields, with a default
 * radius of 8 and colors given as strings.
 */
using Xamarin.Forms;

namespace Common
{
    public class Shadow2Frame : Frame
    {
        public double ShadowOffsetX;
        public double ShadowOffsetY;
        public double ShadowRadius = 8;
        public string ShadowColor = "000000";
        public string FrameColor = "FFFFFF";
        public Shadow2Frame() : base()
        {
        }
    }
    public class ShadowFrame : Frame
    {
        public double ShadowOffsetX;
        public double ShadowOffsetY;
        public double ShadowBorderFor = 8;
        public double ShadowRadius = 8;
        public string ShadowColor = "000000";
        /// <summary>
        /// This field hides Frame's inherited BackgroundColor property, so code holding the object
        /// as a Frame sees the inherited value instead.
        /// </summary>
        public string BackgroundColor = "FFFFFF";
        public string FrameColor = "FFFFFF";

        public ShadowFrame() : base()
        {
        }
    }
}
