// Tests of the Android head: AService's message cipher and text measure, and the start through MainActivity.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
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

    [Collection("Screen")]
    public class AndroidStartTests
    {
        [Fact]
        public void TheLauncherStartsMainActivityOnTheLoginPage()
        {
            string home = Path.Combine(Path.GetTempPath(), "brinovo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);

            Launcher.Launcher.Start();
            string screen = Screen.Show();
            Stopwatch clock = Stopwatch.StartNew();
            while (!screen.StartsWith("Pass") && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(200);
                screen = Screen.Show();
            }
            Assert.StartsWith("Pass", screen);
            Assert.Contains("Получить код", screen);
        }
    }
}
