// Tests of the Android head: AService's message cipher (the original catalogue's credentials).
using Xunit;

namespace Brinovo.Tests
{
    public class AndroidHeadTests
    {
        [Fact]
        public void DecodeMessageReadsWhatEncodeMessageWrote()
        {
            // The Android head's AService is used through the shared Platform type, as the app
            // uses it.
            Common.Platform service = new Brinovo.Droid.AService();
            string key = "0123456789abcdef0123456789abcdef";
            string text = "{\"Brand\":\"ВАЗ\",\"Catalog\":\"LADA\"}";
            string hex = service.EncodeMessage(key, text);
            // The output is only pairs of uppercase hex digits.
            Assert.Matches("^([0-9A-F]{2})+$", hex);
            // Two encodings of the same text with the same key differ, so each call mixes in more
            // than the key and the text.
            Assert.NotEqual(hex, service.EncodeMessage(key, text));
            Assert.Equal(text, service.DecodeMessage(key, hex));
            // Decoding with another key must not give back the text.
            Assert.NotEqual(text, service.DecodeMessage("fedcba9876543210fedcba9876543210", hex));
        }
    }
}
