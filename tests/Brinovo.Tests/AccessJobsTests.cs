// Jobs of access and account, and the app's settings (jobs.md §3 J1, J2, J4–J7, J49–J51): each test starts the app with
// the Launcher against a server of its own (Phone) and drives it through the screen as its user does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Brinovo.Server;
using Xunit;

namespace Brinovo.Tests
{
	public class AccessJobsTests
	{
		const string NewPhone = "+79995550011";

		// The number a tap on the text (or ClassId) reaches where it is drawn last (on top): the line's own, else the
		// first tappable one among the lines it holds and its later siblings (a cell's tap is taken by a label drawn beside
		// its text), else its holder's.
		static string Number(Phone phone, string text)
		{
			string[] lines = phone.Display.Split('\n');
			int at = Array.FindLastIndex(lines, l => l.Contains("\"" + text + "\"") || l.Contains("#" + text + " ") || l.EndsWith("#" + text));
			Assert.True(at >= 0, "no \"" + text + "\" on the display:\n" + phone.Display);
			Func<int, int> indent = i => lines[i].Length - lines[i].TrimStart().Length;
			Func<int, string> number = i => Regex.Match(lines[i], @"^\s*\[(\d+)\]").Groups[1].Value;
			for (int i = at; i < lines.Length && (i == at || indent(i) >= indent(at)); i++)
				if (number(i) != "") return number(i);
			for (int i = at - 1; i >= 0; i--)
				if (indent(i) < indent(at) && number(i) != "") return number(i);
			throw new InvalidOperationException("\"" + text + "\" can't be tapped");
		}

		static string Tap(Phone phone, string text) => phone.Do("tap " + Number(phone, text));

		// The number of the first element of this kind (" REntry", " RSwitch") shown after the text.
		static string After(Phone phone, string text, string kind)
		{
			string[] lines = phone.Display.Split('\n');
			int at = Array.FindIndex(lines, l => l.Contains(text));
			return Regex.Match(lines.Skip(at).First(l => Regex.IsMatch(l, @"^\s*\[\d+\]" + kind)), @"\[(\d+)\]").Groups[1].Value;
		}

		static string Field(Phone phone, string caption) => After(phone, caption, " REntry");

		static void Pin(Phone phone, string digits)
		{
			foreach (char c in digits) phone.Do("tap btn" + c);
		}

		static string Properties(Phone phone)
		{
			string file = Path.Combine(phone.Home, ".brinovo", "PropertyStore.forms");
			return File.Exists(file) ? File.ReadAllText(file) : "";
		}

		static HttpResponseMessage Post(string url, string json, string token = null)
		{
			using (HttpClient http = new HttpClient())
			{
				if (token != null) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
				return http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result;
			}
		}

		[Fact]
		public void PinUnlocksTheAppAndAWrongPinIsRefused()
		{
			using (var phone = new Phone(properties: new Dictionary<string, object> { { "Passkey", "12345" } }))
			{
				Assert.StartsWith("Pass", phone.Display);
				Pin(phone, "11111");
				Assert.StartsWith("Pass", phone.Display);
				Assert.Contains("\"Неверный пароль!\"", phone.Display);

				Pin(phone, "12345");
				phone.Until("TornevioStart");
				Assert.Contains("\"SleepTime\"", Properties(phone));
			}
		}

		[Fact]
		public void OldProfileRemovesThePinLockAndSetsANewOneOnlyWhenEnteredTwiceAlike()
		{
			var properties = new Dictionary<string, object>(Phone.OldDesign) { { "Passkey", "12345" } };
			using (var phone = new Phone(properties: properties))
			{
				Pin(phone, "12345");
				phone.Until("Search (");
				phone.Tap("profil");
				Assert.Contains("\"right\": \"включен\"", phone.Until("Вход по паролю"));
				Assert.Contains("\"right\": \"отключен\"", Tap(phone, "Вход по паролю"));

				Assert.StartsWith("Pass", Tap(phone, "Вход по паролю"));
				Pin(phone, "54321");
				Assert.Contains("\"Введите пароль еще раз\"", phone.Display);
				Pin(phone, "11111");
				Pin(phone, "54321");
				Assert.StartsWith("Pass", phone.Display);
				Assert.Contains("\"Введите пароль еще раз\"", phone.Display);
				Pin(phone, "54321");
				Assert.Contains("\"right\": \"включен\"", phone.Until("Profile ("));

				phone.Do("back");
				Assert.Contains("[\"Passkey\",\"String\",\"54321\"]", Properties(phone));
			}
		}

		[Fact]
		public void LoginAndPasswordOnTheSignInPageKeepTheTokenOfTheService()
		{
			using (var phone = new Phone(signedIn: false))
			{
				Tap(phone, "Вход по логину и паролю");
				phone.Do("type AuthWebWW login=ivanov&password=123456");
				phone.Until("TornevioStart");
				Assert.Matches("\\[\"token\",\"String\",\"[0-9a-f]{48}\"\\]", Properties(phone));
			}
		}

		[Fact]
		public void ARedirectOfAnotherSignInIsRefusedAndTheHeaderReloadsTheSignInPage()
		{
			using (var phone = new Phone(signedIn: false))
			{
				Tap(phone, "Вход по логину и паролю");
				phone.Do("type AuthWebWW oob://autoparts#access_token=0123456789abcdef&token_type=Bearer&state=0123456789abcdef");
				Assert.Contains("\"Не удалось авторизоваться (1)\"", phone.Display);
				Assert.StartsWith("Pass", phone.Display);
				Assert.DoesNotContain("\"token\"", Properties(phone));
				Assert.Contains("/connect/authorize?client_id=", Tap(phone, "AuthWebHeader"));
			}
		}

		[Fact]
		public void NewPhoneRegistersThroughTheQuestionnaireAndSignsInWithTheSmsCode()
		{
			using (var phone = new Phone(signedIn: false, location: "55.7065,37.5932"))
			{
				phone.Type("номер телефона", "9995550011");
				phone.Do("tap BTN1");
				Assert.Contains("Для завершения регистрации пожалуйста заполните анкету", phone.Display);
				Tap(phone, "Дальше");
				phone.Do("type " + Field(phone, "\"EMail\"") + " sidorov@example.com");
				phone.Do("type " + Field(phone, "\"фамилия\"") + " Сидоров");
				phone.Do("type " + Field(phone, "\"имя\"") + " Пётр");
				phone.Do("type " + Field(phone, "\"отчество\"") + " Ильич");
				foreach (var pick in new[] { new[] { "страна", "Казахстан" }, new[] { "регион", "Алматинская область" }, new[] { "город", "Алматы" }, new[] { "офис", "Санкт-Петербург, Невский проспект" } })
				{
					phone.Do("tap " + Field(phone, "\"" + pick[0] + "\""));
					Tap(phone, pick[1]);
				}
				lock (Phone.SignInLock)
				{
					Tap(phone, "Отправить");
					Assert.Contains("Настройка учетной записи прошла успешно", phone.Display);
					Tap(phone, "ОК");
					phone.Type("код", Sms.Last(NewPhone));
				}
				Tap(phone, "Дальше");
				phone.Until("TornevioStart");
				phone.Tap("profil");
				phone.Until("Пётр Сидоров");
				phone.Until("\"Интернет\"");
			}
		}

		[Fact]
		public void QuestionnaireNamesTheFirstRequiredFieldLeftEmpty()
		{
			using (var phone = new Phone(signedIn: false))
			{
				phone.Type("номер телефона", "9995550011");
				phone.Do("tap BTN1");
				Tap(phone, "Дальше");
				Assert.Contains("\"Вы не указали адрес электронной почты\"", Tap(phone, "Отправить"));
				Tap(phone, "OK");
				phone.Do("type " + Field(phone, "\"EMail\"") + " sidorov@example.com");
				phone.Do("type " + Field(phone, "\"фамилия\"") + " Сидоров");
				phone.Do("type " + Field(phone, "\"имя\"") + " Пётр");
				phone.Do("type " + Field(phone, "\"отчество\"") + " Ильич");
				Assert.Contains("\"Вы не указали страну\"", Tap(phone, "Отправить"));
			}
		}

		[Fact]
		public void LogOutForgetsTheTokenAndOpensTheLoginPage()
		{
			using (var phone = new Phone())
			{
				phone.Tap("profil");
				phone.Until("Выйти из профиля");
				Tap(phone, "Выйти из профиля");
				Assert.Contains("Вы действительно хотите выйти из вашего профиля?", phone.Display);
				Tap(phone, "Да");
				phone.Until("Для авторизации или регистрации");
				Assert.DoesNotContain("\"token\"", Properties(phone));
			}
		}

		[Fact]
		public void DeletingTheProfileBlocksItWithThePasswordAndLogsOut()
		{
			using (var phone = new Phone())
			{
				phone.Tap("profil");
				phone.Until("Удалить профиль");
				Tap(phone, "Удалить профиль");
				phone.Do("type " + Field(phone, "Для удаления профиля укажите пароль") + " 123456");
				Tap(phone, "Удалить");
				phone.Until("Для авторизации или регистрации");
				Assert.Equal(403, (int)Post(phone.Server + "/Mobile/v232/Login/Phone", "{\"PhoneMobile\":\"" + Phone.User + "\"}").StatusCode);
			}
		}

		[Fact]
		public void SettingsSwitchTheDarkThemeTheCardLayoutAndTheOldDesignAndBack()
		{
			using (var phone = new Phone())
			{
				phone.Tap("profil");
				phone.Until("Настройки");
				Tap(phone, "Настройки");
				phone.Do("tap " + After(phone, "Темная тема", " RSwitch"));
				Assert.Contains("\"caption\": \"Темная тема\", \"captioncolor\": \"FFFFFF\"", phone.Display);
				Assert.Contains("[\"RenlevexDarkTheme\",\"Boolean\",\"True\"]", Properties(phone));
				phone.Do("tap right_pic");
				Assert.Contains("[\"RenlevexDoubleCard\",\"Boolean\",\"False\"]", Properties(phone));

				Tap(phone, "Старый дизайн приложения");
				phone.Until("Search (");
				phone.Tap("profil");
				phone.Until("Новый дизайн приложения");
				Tap(phone, "Новый дизайн приложения");
				phone.Until("TornevioStart");
			}
		}

		[Fact]
		public void OldDesignStartsOnTheSearchHomeAndItsDesignPageChangesToTheMenuHome()
		{
			using (var phone = new Phone(properties: Phone.OldDesign))
			{
				phone.Until("Search (");
				phone.Tap("profil");
				phone.Until("Внешний вид");
				Tap(phone, "Внешний вид");
				Tap(phone, "3");
				phone.Until("Войти в программу");
				Tap(phone, "Войти в программу");
				phone.Until("StartPage1 (");
				Assert.Contains("[\"menutype\",\"String\",\"3\"]", Properties(phone));
			}
		}

		[Fact]
		public void CarSelectionModeGarageOpensTheGaragePageForTheCar()
		{
			var properties = new Dictionary<string, object>(Phone.OldDesign) { { "CarId", "700" } };
			using (var phone = new Phone(properties: properties))
			{
				phone.Until("Search (");
				phone.Tap("profil");
				phone.Until("Режим выбора транспортного средства");
				Assert.Contains("\"right\": \"гараж\"", Tap(phone, "Режим выбора транспортного средства"));
				phone.Tap("search");
				phone.Until("Volkswagen Polo");
				Tap(phone, "Volkswagen Polo седан 1.6 MPI МКПП 2014");
				phone.Until("CarSelect (");
			}
		}

		[Fact]
		public void FiveTapsOnTheVersionSendTheLog()
		{
			using (var phone = new Phone())
			{
				phone.Tap("profil");
				phone.Until("Настройки");
				Tap(phone, "Настройки");
				string version = After(phone, "Версия приложения", " RLabel");
				for (int i = 0; i < 4; i++) phone.Do("tap " + version);
				Assert.DoesNotContain("Лог успешно отправлен.", phone.Display);
				Assert.Contains("\"Лог успешно отправлен.\"", phone.Do("tap " + version));
			}
		}

		[Fact]
		public void ASessionTheServerNoLongerAcceptsReopensTheLoginPage()
		{
			using (var phone = new Phone())
			{
				phone.Until("TornevioStart");
				Post(phone.Server + "/Mobile/v232/Profile/Block", "{\"password\":\"123456\"}", Phone.Token(phone.Server, Phone.User)).EnsureSuccessStatusCode();
				phone.Tap("profil");
				phone.Until("Для авторизации или регистрации");
			}
		}
	}
}
