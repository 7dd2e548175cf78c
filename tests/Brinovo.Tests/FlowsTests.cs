// Tests of the flows of issue 7: the SMS sign-in (App.AuthToken) through the login page, and the rules of the
// TornevioTools cards. The shop's server runs in-process; each test starts the app afresh with the Launcher.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Brinovo.Server;
using Xamarin.Forms;
using Xunit;

namespace Brinovo.Tests
{
	[Collection("Screen")]
	public class FlowsTests : IDisposable
	{
		const string Phone = "+79991234567";
		static string server;

		// The app on its login page, with its own HOME; the API host is the server here (what BRINOVO_SERVER does).
		static void StartApp()
		{
			if (server == null)
			{
				server = ShopServer.Start("http://127.0.0.1:0").Urls.First();
				Environment.SetEnvironmentVariable("BRINOVO_SERVER", server);
			}
			string home = Path.Combine(Path.GetTempPath(), "brinovo-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(home);
			Environment.SetEnvironmentVariable("HOME", home);
			Launcher.Launcher.Start();
			Until(() => Screen.Show().StartsWith("Pass"));
		}

		// The app's process ends with the test: nobody stays signed in for the next start.
		public void Dispose()
		{
			App.isAuth = false;
			App.Maintoken = null;
		}

		static void Until(Func<bool> done)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (!done() && clock.Elapsed < TimeSpan.FromSeconds(30)) Thread.Sleep(200);
			Assert.True(done(), Screen.Show());
		}

		static string SmsCode()
		{
			using (HttpClient http = new HttpClient())
				http.PostAsync(server + "/Mobile/v232/Login/Phone", new StringContent("{\"PhoneMobile\":\"" + Phone + "\"}", Encoding.UTF8, "application/json")).Wait();
			return Sms.Last(Phone);
		}

		// The number the screen gives to the element that shows the text: its own, its tappable sibling's or its holder's
		// (the lines of a ClassId's JSON left aside).
		static string Number(string text)
		{
			string[] lines = Screen.Show().Split('\n').Where(l => !l.TrimStart().StartsWith("\"") && !l.TrimStart().StartsWith("}")).ToArray();
			int at = Array.FindLastIndex(lines, l => l.Contains("\"" + text + "\""));
			Assert.True(at >= 0, "no \"" + text + "\" on the screen");
			Func<int, int> indent = i => lines[i].Length - lines[i].TrimStart().Length;
			Func<int, string> number = i => Regex.Match(lines[i], @"^ *\[(\d+)\]").Groups[1].Value;
			int from = at;
			while (from > 0 && indent(from - 1) >= indent(at)) from--;
			for (int i = from; i < lines.Length && (i <= at || indent(i) >= indent(at)); i++)
				if (indent(i) == indent(at) && number(i) != "") return number(i);
			for (int i = from - 1; i >= 0; i--)
				if (indent(i) < indent(at) && number(i) != "") return number(i);
			throw new InvalidOperationException("\"" + text + "\" can't be tapped");
		}

		// The number of the entry under the caption.
		static string Entry(string caption)
		{
			string[] lines = Screen.Show().Split('\n');
			int at = Array.FindLastIndex(lines, l => l.Contains("\"" + caption + "\""));
			string line = lines.Skip(at).First(l => l.Contains("] REntry"));
			return Regex.Match(line, @"\[(\d+)\]").Groups[1].Value;
		}

		static string Tap(string text) { return Screen.Execute("tap " + Number(text)); }

		[Fact]
		public async Task SignInBySmsCodeKeepsTheTokenOfTheServiceAndRefusesAWrongCode()
		{
			StartApp();
			Screen.Execute("type 2 9991234567");
			lock (Tests.Phone.SignInLock)
			{
				Screen.Execute("tap BTN1");
				string code = Sms.Last(Phone);
				Assert.NotNull(code);

				Screen.Execute("type 1 " + (code == "1111" ? "2222" : "1111"));
				Assert.Contains("\"Неверный код\"", Tap("Дальше"));
				Assert.False(Application.Current.Properties.ContainsKey("token"));

				Tap("OK");
				Screen.Execute("type 1 " + code);
				Tap("Дальше");
			}
			Until(() => Screen.Show().StartsWith("TornevioStart"));
			string token = (string)Application.Current.Properties["token"];
			Assert.False(string.IsNullOrEmpty(token));
			Assert.Equal(token, App.Maintoken);
			using (HttpClient http = new HttpClient())
			{
				http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
				// the home page shows the tiles the server's Home returned
				var tiles = System.Text.Json.JsonDocument.Parse(await http.GetStringAsync(server + "/Mobile/v232/Home")).RootElement.GetProperty("Tiles");
				foreach (var tile in tiles.EnumerateArray())
				{
					string text = "\"" + tile.GetProperty("Text").GetString().ToUpper() + "\"";
					for (int i = 0; i < 10 && !Screen.Show().Contains(text); i++) Screen.Execute("scroll");
					Assert.Contains(text, Screen.Show());
				}
			}
		}

		[Fact]
		public void OfficeCardListsTheNearestOfficeFirstAndHandsBackItsIdAndCaption()
		{
			StartApp();
			Common.Tools.gLatitude = "59.93";
			Common.Tools.gLongitude = "30.36";
			Dictionary<string, object> office = null;
			Screen.OnUiThread(() => TornevioTools.ChangeOfficeCard(3, (ContentPage)Common.Tools.CurrentPage(), null, d => office = d));
			string screen = Screen.Show();
			Assert.True(screen.IndexOf("Санкт-Петербург, Невский проспект") < screen.IndexOf("Москва, Ленинский проспект"));

			Tap("Санкт-Петербург, Невский проспект");
			Assert.Equal("2", Common.Tools.DicValueString(office, "Id"));
			Assert.Equal("Санкт-Петербург, Невский проспект", Common.Tools.DicValueString(office, "Caption"));
		}

		static void SignIn()
		{
			lock (Tests.Phone.SignInLock)
			{
				string code = SmsCode();
				ContentPage page = Screen.OnUiThread(() => (ContentPage)Common.Tools.CurrentPage());
				Assert.True(Screen.OnUiThread(() => App.AuthToken(page, Phone, code)).Result);
			}
		}

		[Fact]
		public void CarCardAsksTheVinByHandAndHandsItBackInLatinCapitals()
		{
			StartApp();
			SignIn();
			Dictionary<string, object> car = null;
			Screen.OnUiThread(() => TornevioTools.SelectCarCard((ContentPage)Common.Tools.CurrentPage(), d => car = d, true, true));
			Tap("Ввести VIN вручную");
			Assert.Contains("\"Найти\"", Screen.Execute("type " + Entry("Vin №") + " хтаgfl11ohy012345"));
			Assert.Contains("REntry \"XTAGFL110HY012345\"", Screen.Show());

			Tap("Найти");
			Assert.Equal("ARMINPUT", Common.Tools.DicValueString(car, "MODE"));
			Assert.Equal("XTAGFL110HY012345", Common.Tools.DicValueString(car, "Vin"));
		}

		[Fact]
		public async Task NewCarCardFindsTheCarByVinAndAddsItOnceTheRequiredFieldsAreFilled()
		{
			StartApp();
			SignIn();
			Dictionary<string, object> added = null;
			Screen.OnUiThread(() => TornevioTools.NewCarCard((ContentPage)Common.Tools.CurrentPage(), d => added = d));
			Screen.Execute("type " + Entry("Vin №") + " XTAGFL110HY012345");
			string form = Tap("Найти");
			Assert.Contains("\"LADA\"", form);
			Assert.Contains("\"Vesta\"", form);

			Assert.Contains("\"Не заполнено поле Пробег (км)\"", Tap("Добавить"));
			Assert.Null(added);
			Tap("OK");
			Screen.Execute("type " + Entry("Пробег (км)") + " 54000");
			Tap("Добавить");
			Assert.True(Common.Tools.DicValueBoolean(added, "IsSuccess"));
			using (HttpClient http = new HttpClient())
			{
				http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", App.Maintoken);
				Assert.Contains("XTAGFL110HY012345", await http.GetStringAsync(server + "/Mobile/v232/Car/1/99"));
			}
		}
	}
}
