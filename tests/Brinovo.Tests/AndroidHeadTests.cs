// Tests of the Android head: AService's message cipher and text measure.
using Xamarin.Forms;
using Xunit;

namespace Brinovo.Tests
{
    public class AndroidHeadTests
    {
        [Fact]
        public void DecodeMessageReadsWhatEncodeMessageWrote()
        {
            Common.Platform service = new Brinovo.Droid.AService();
            string key = "0123456789abcdef0123456789abcdef";
            string text = "{\"Brand\":\"ВАЗ\",\"Catalog\":\"LADA\"}";
            string hex = service.EncodeMessage(key, text);
            Assert.Matches("^([0-9A-F]{2})+$", hex);
            Assert.NotEqual(hex, service.EncodeMessage(key, text));
            Assert.Equal(text, service.DecodeMessage(key, hex));
            Assert.NotEqual(text, service.DecodeMessage("fedcba9876543210fedcba9876543210", hex));
        }

        [Fact]
        public void StringSizeKeepsShortTextOnOneLineAndWrapsLongTextAtTheWidth()
        {
            Common.Platform service = new Brinovo.Droid.AService();
            Size one = service.StringSize("Масло", "", 16, 300);
            Size many = service.StringSize("Масло моторное синтетическое 5W-40 для бензиновых двигателей", "", 16, 120);
            Assert.InRange(one.Width, 1, 299);
            Assert.Equal(120, many.Width);
            Assert.True(many.Height >= 3 * one.Height, many.Height + " vs " + one.Height);
            Assert.True(service.StringSize("Масло", "Arial-Bold", 16, 300).Width > one.Width);
        }
    }
}
