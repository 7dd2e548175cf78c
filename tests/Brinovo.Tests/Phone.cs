using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Brinovo.Server;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brinovo.Tests
{
	// The app as its user has it: the Launcher in a process of its own (one phone), with its own HOME, against a shop's
	// server of its own started here on a free loopback port. Commands go in as the screen reads them; displays come back.
	public sealed class Phone : IDisposable
	{
		/// <summary>
		/// The default user of every Phone, with the active order, the debt and the card.
		/// </summary>
		public const string User = "+79991234567";
		// The app's Properties of a user who chose the old design.
		public static readonly Dictionary<string, object> OldDesign = new Dictionary<string, object> { { "RenlevexDesign", false } };
		// The SMS of every server started in this process is one list: one sign-in at a time.
		public static readonly object SignInLock = new object();

		// The original catalogue's key of our own, for the server here and the app the Launcher starts (the real one is not in the source).
		static Phone() => Environment.SetEnvironmentVariable("BRINOVO_CATALOG_KEY", "BrinovoCatalogKeyOfOurOwn0123456");

		/// <summary>
		/// Started for this phone alone and stopped in Dispose.
		/// </summary>
		readonly Microsoft.AspNetCore.Builder.WebApplication shop;
		/// <summary>
		/// The address the server is bound to, with the port chosen when it started on port 0.
		/// </summary>
		public string Server => shop.Urls.First();
		readonly Process process;
		/// <summary>
		/// Written from the stderr reader thread, so every use locks it.
		/// </summary>
		readonly StringBuilder log = new StringBuilder();
		/// <summary>
		/// A new directory for each phone, so stored properties and files never carry from one test
		/// to the next.
		/// </summary>
		public readonly string Home = Path.Combine(Path.GetTempPath(), "brinovo-" + Guid.NewGuid().ToString("N"));
		public string Display { get; private set; }

		// signedIn: the user logged in on this phone before, so the app keeps the token the sign-in service gave.
		// location: where the phone is ("latitude,longitude"), else it has no fix.
		// data: what the shop's server holds beyond data.json before the app starts (a push waiting, the version's news).
		public Phone(bool signedIn = true, string phone = User, Dictionary<string, object> properties = null, string location = null, Action<JObject> data = null)
		{
			// The server must be up before Token, which posts to it.
			shop = ShopServer.Start("http://127.0.0.1:0", data);
			// Copied, because the token is added below and a shared dictionary such as OldDesign
			// must not keep it.
			properties = new Dictionary<string, object>(properties ?? new Dictionary<string, object>());
			if (signedIn) properties["token"] = Token(Server, phone);
			// With neither a token nor properties, no store is written and the app starts with
			// none.
			if (properties.Count > 0)
			{
				Directory.CreateDirectory(Path.Combine(Home, ".brinovo"));
				// Each property is written as [key, type name, invariant text], e.g.
				// ["RenlevexDesign", "Boolean", "False"] or ["CarId", "String", "700"].
				File.WriteAllText(Path.Combine(Home, ".brinovo", "PropertyStore.forms"),
					JsonSerializer.Serialize(properties.Select(p => new[] { p.Key, p.Value.GetType().Name, Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture) })));
			}
			var start = new ProcessStartInfo("dotnet", "exec \"" + Path.Combine(AppContext.BaseDirectory, "Launcher.dll") + "\"")
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8,
				WorkingDirectory = AppContext.BaseDirectory,
			};
			// HOME points the app at Home, where it finds the store written above.
			start.Environment["HOME"] = Home;
			start.Environment["BRINOVO_SERVER"] = Server;
			if (location != null) start.Environment["BRINOVO_LOCATION"] = location;
			process = Process.Start(start);
			// The handler is attached before reading begins, so no stderr line is lost.
			process.ErrorDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
			process.BeginErrorReadLine();
			// The first display is the start screen, read before any command.
			Display = Read();
		}

		// The token the sign-in service gives for the SMS code sent to the phone.
		public static string Token(string server, string phone)
		{
			// Asking for a code and reading it must not interleave with another test's sign-in, or
			// Sms.Last could give another code for the same number.
			lock (SignInLock)
			using (HttpClient http = new HttpClient())
			{
				// This request makes the server send the code that Sms.Last reads.
				http.PostAsync(server + "/Mobile/v232/Login/Phone", new StringContent("{\"PhoneMobile\":\"" + phone + "\"}", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
				var form = new FormUrlEncodedContent(new Dictionary<string, string>
				{
					["grant_type"] = "phone_number_token", ["client_id"] = "test", ["phone_number"] = phone, ["verification_token"] = Sms.Last(phone)
				});
				string answer = http.PostAsync(server + "/connect/token", form).Result.Content.ReadAsStringAsync().Result;
				// An answer without access_token makes GetProperty throw, and the test fails
				// there.
				return JsonDocument.Parse(answer).RootElement.GetProperty("access_token").GetString();
			}
		}

		// One command of the screen (tap, type, back, answer, wait, show); the display it leaves.
		public string Do(string command)
		{
			process.StandardInput.WriteLine(command);
			// Flushed so the command reaches the app before Read blocks on its answer.
			process.StandardInput.Flush();
			Display = Read();
			// A display starting with "? " or "! " fails the command, with the display and the log
			// in the message.
			Assert.False(Display.StartsWith("? ") || Display.StartsWith("! "), command + ":\n" + Display + Log);
			return Display;
		}

		/// <summary>
		/// A display is the lines up to the first empty line after some text; empty lines before it
		/// are skipped. At the end of output it returns what was read, which may be empty.
		/// </summary>
		string Read()
		{
			var text = new StringBuilder();
			for (string line; (line = process.StandardOutput.ReadLine()) != null;)
			{
				if (line.Length == 0 && text.Length > 0) break;
				if (line.Length > 0) text.AppendLine(line);
			}
			return text.ToString();
		}

		public string Log { get { lock (log) return "\n--- log:\n" + log; } }

		// Lets the app run until its log shows the text (what it handed to another app).
		public void LogShows(string text)
		{
			// At most 20 waits of 200 ms of the app's time.
			for (int i = 0; i < 20 && !Log.Contains(text); i++) Do("wait 200");
			Assert.Contains(text, Log);
		}

		// Lets the app run until the display shows the text (a page that loads from the server).
		public string Until(string text, int seconds = 30)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (!Display.Contains(text) && clock.Elapsed < TimeSpan.FromSeconds(seconds)) Do("wait 300");
			Assert.True(Display.Contains(text), "no \"" + text + "\" on the display:\n" + Display + Log);
			return Display;
		}

		// Scrolls the page (or the scroll view holding the element shown as "within") until the text is on the display.
		public string ScrollTo(string text, string within = null)
		{
			for (int i = 0; i < 20 && !Display.Contains(text); i++)
				Do(within == null ? "scroll" : "scroll " + NumberOf(within));
			Assert.True(Display.Contains(text), "no \"" + text + "\" after scrolling:\n" + Display + Log);
			return Display;
		}

		// The number of the element that shows this text (a caption, a ClassId, a picture's name, or its type's), or of its
		// nearest tappable holder: the first one, or with top the last one (in the popup drawn on top); one that holds the
		// text only in its ClassId's data comes after those that show it.
		public int NumberOf(string text, bool top = false)
		{
			// A line matches on the quoted caption, on "#text " as a ClassId, or on the text
			// ending the line after a space or #, optionally followed by " (disabled)".
			string[] lines = Display.Split('\n');
			var shown = Enumerable.Range(0, lines.Length).Where(i => lines[i].Contains("\"" + text + "\"") || lines[i].Contains("#" + text + " ")
				|| Regex.IsMatch(lines[i], "[ #]" + Regex.Escape(text) + "( \\(disabled\\))?$"));
			// OrderBy is stable, so matches keep their order, and those found only in ClassId data
			// go last.
			foreach (int at in (top ? shown.Reverse() : shown).OrderBy(i => lines[i].Contains("#{")))
				for (int j = at, depth = int.MaxValue; j >= 0; j--)
				{
					int d = lines[j].Length - lines[j].TrimStart().Length;
					// Lines as deep or deeper are siblings or children, not holders.
					if (d >= depth) continue;
					Match m = Regex.Match(lines[j], @"^\s*\[(\d+)\]");
					if (m.Success) return int.Parse(m.Groups[1].Value);
					depth = d;
				}
			// Assert.Fail throws, so the return is never reached.
			Assert.Fail("nothing to tap shows \"" + text + "\":\n" + Display);
			return 0;
		}

		// The number of the first element that can be tapped or typed into and shows what (its type, " REntry", or a picture),
		// from the line that shows the text on: the first such line, or with top the last one.
		public int NumberAfter(string text, string what, bool top = false)
		{
			string[] lines = Display.Split('\n');
			Predicate<string> shows = l => l.Contains(text) && !l.Contains("#{");
			int at = top ? Array.FindLastIndex(lines, shows) : Array.FindIndex(lines, shows);
			// When no line shows the text, at is -1, nothing is found, m is null and the assert
			// fails.
			Match m = lines.Skip(at).Where(l => l.Contains(what)).Select(l => Regex.Match(l, @"^\s*\[(\d+)\]")).FirstOrDefault(x => at >= 0 && x.Success);
			Assert.True(m != null, "nothing to tap after \"" + text + "\":\n" + Display);
			return int.Parse(m.Groups[1].Value);
		}

		public string Tap(string text, bool top = false) => Do("tap " + NumberOf(text, top));

		public string Type(string field, string value) => Do("type " + NumberOf(field) + " " + value);

		public void Dispose()
		{
			// Kill(true) ends the whole process tree.
			if (!process.HasExited) process.Kill(true);
			process.Dispose();
			shop.StopAsync().Wait();
			shop.DisposeAsync().AsTask().Wait(); // its file watchers: the user's inotify instances are few (128)
			// A directory still in use is left behind rather than failing the test.
			try { Directory.Delete(Home, true); } catch (IOException) { }
		}
	}
}
