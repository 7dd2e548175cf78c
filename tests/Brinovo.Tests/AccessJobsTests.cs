// Jobs of access and account (the PIN lock, sign-in, registration, log-out, deleting the profile) and the app's
// settings (appearance, the car-selection mode, the diagnostics log): each test starts the app with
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
	/// <summary>
	/// Each test owns its Phone inside a using block, so Dispose runs at the end of the test even
	/// when an assertion throws.
	/// </summary>
	public class AccessJobsTests
	{
		/// <summary>
		/// The number typed as 9995550011 in the registration test, in the form Sms.Last is asked
		/// with once the code has been sent.
		/// </summary>
		const string NewPhone = "+79995550011";

		/// <summary>
		/// Finds the number of the text entry that follows a caption on the display, so a test
		/// types into a field by the words beside it, as in "type N text".
		/// </summary>
		static int Field(Phone phone, string caption) => phone.NumberAfter(caption, " REntry");

		/// <summary>
		/// Taps one keypad button per character in order: "12345" becomes the taps btn1, btn2,
		/// btn3, btn4, btn5.
		/// </summary>
		static void Pin(Phone phone, string digits)
		{
			foreach (char c in digits) phone.Do("tap btn" + c);
		}

		/// <summary>
		/// Reads the app's saved properties as raw text. Before the app first writes the file it
		/// returns an empty string, so a DoesNotContain check passes and a Contains check fails.
		/// </summary>
		static string Properties(Phone phone)
		{
			string file = Path.Combine(phone.Home, ".brinovo", "PropertyStore.forms");
			return File.Exists(file) ? File.ReadAllText(file) : "";
		}

		/// <summary>
		/// Posts JSON straight to the test server, outside the app, with an optional bearer token.
		/// .Result blocks until the answer arrives, and a failing status is returned rather than
		/// thrown, so callers check it themselves.
		/// </summary>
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
			// Passkey among the starting properties makes the app open on the PIN page instead of
			// the start page.
			using (var phone = new Phone(properties: new Dictionary<string, object> { { "Passkey", "12345" } }))
			{
				Assert.StartsWith("Pass", phone.Display);
				Pin(phone, "11111");
				// A wrong PIN leaves the PIN page in place and adds the refusal text to it.
				Assert.StartsWith("Pass", phone.Display);
				Assert.Contains("\"Неверный пароль!\"", phone.Display);

				Pin(phone, "12345");
				phone.Until("TornevioStart");
				// SleepTime in the saved properties is the trace this test takes for a completed
				// unlock.
				Assert.Contains("\"SleepTime\"", Properties(phone));
			}
		}

		[Fact]
		public void OldProfileRemovesThePinLockAndSetsANewOneOnlyWhenEnteredTwiceAlike()
		{
			// Phone.OldDesign is copied into a new dictionary, so adding Passkey leaves the shared
			// dictionary unchanged for other tests.
			var properties = new Dictionary<string, object>(Phone.OldDesign) { { "Passkey", "12345" } };
			using (var phone = new Phone(properties: properties))
			{
				Pin(phone, "12345");
				phone.Until("Search (");
				phone.Tap("profil");
				Assert.Contains("\"right\": \"включен\"", phone.Until("Вход по паролю"));
				// One tap on the row turns the lock off; the next tap, below, starts setting a new
				// PIN.
				Assert.Contains("\"right\": \"отключен\"", phone.Tap("Вход по паролю", true));

				Assert.StartsWith("Pass", phone.Tap("Вход по паролю", true));
				Pin(phone, "54321");
				Assert.Contains("\"Введите пароль еще раз\"", phone.Display);
				// A second entry that differs (11111) sets nothing. The next 54321 counts as a
				// first entry again, so the repeat prompt still shows, and only the matching 54321
				// after it sets the lock.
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
				phone.Tap("Вход по логину и паролю", true);
				// The sign-in web view gets the login and password as one form-encoded string.
				phone.Do("type AuthWebWW login=ivanov&password=123456");
				phone.Until("TornevioStart");
				// The kept token must be 48 lowercase hex digits saved as a String property.
				Assert.Matches("\\[\"token\",\"String\",\"[0-9a-f]{48}\"\\]", Properties(phone));
			}
		}

		[Fact]
		public void ARedirectOfAnotherSignInIsRefusedAndTheHeaderReloadsTheSignInPage()
		{
			using (var phone = new Phone(signedIn: false))
			{
				phone.Tap("Вход по логину и паролю", true);
				// A redirect carrying an access token that did not come from this page's own
				// sign-in request; the app must refuse it and keep no token.
				phone.Do("type AuthWebWW oob://autoparts#access_token=0123456789abcdef&token_type=Bearer&state=0123456789abcdef");
				Assert.Contains("\"Не удалось авторизоваться (1)\"", phone.Display);
				Assert.StartsWith("Pass", phone.Display);
				Assert.DoesNotContain("\"token\"", Properties(phone));
				// The back image in the header reloads the authorize address of the sign-in
				// service.
				Assert.Contains("/connect/authorize?client_id=", phone.Tap("b_cap_back.png", true));
			}
		}

		// The SMS code of a known phone: a wrong one is refused and no token is kept; the right one keeps the service's token.
		[Fact]
		public void SignInBySmsCodeRefusesAWrongCodeAndKeepsTheTokenOfTheService()
		{
			using (var phone = new Phone(signedIn: false))
			{
				phone.Type("номер телефона", "9991234567");
				// Code that takes the same lock cannot run between this tap and the reading of
				// Sms.Last, so the code read here is the one this tap sent.
				lock (Phone.SignInLock)
				{
					phone.Do("tap BTN1");
					string code = Sms.Last(Phone.User);
					int field = phone.NumberOf("код");
					// The wrong code is always different from the real one: 1111, or 2222 when the
					// real code happens to be 1111.
					phone.Do("type " + field + " " + (code == "1111" ? "2222" : "1111"));
					Assert.Contains("\"Неверный код\"", phone.Tap("Дальше"));
					Assert.DoesNotContain("\"token\"", Properties(phone));
					phone.Tap("OK");
					phone.Do("type " + field + " " + code);
					phone.Tap("Дальше");
				}
				phone.Until("TornevioStart");
				Assert.Matches("\\[\"token\",\"String\",\"[0-9a-f]{48}\"\\]", Properties(phone));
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
				phone.Tap("Дальше", true);
				phone.Do("type " + Field(phone, "\"EMail\"") + " sidorov@example.com");
				phone.Do("type " + Field(phone, "\"фамилия\"") + " Сидоров");
				phone.Do("type " + Field(phone, "\"имя\"") + " Пётр");
				phone.Do("type " + Field(phone, "\"отчество\"") + " Ильич");
				// Each pair is a field caption and the value then tapped in the list that field
				// opens, filled in order from country down to office.
				foreach (var pick in new[] { new[] { "страна", "Казахстан" }, new[] { "регион", "Алматинская область" }, new[] { "город", "Алматы" }, new[] { "офис", "Санкт-Петербург, Невский проспект" } })
				{
					phone.Do("tap " + Field(phone, "\"" + pick[0] + "\""));
					phone.Tap(pick[1], true);
				}
				lock (Phone.SignInLock)
				{
					phone.Tap("Отправить", true);
					Assert.Contains("Настройка учетной записи прошла успешно", phone.Display);
					phone.Tap("ОК", true);
					// The code is read while SignInLock is still held, for the same reason as in
					// the SMS sign-in test.
					phone.Type("код", Sms.Last(NewPhone));
				}
				phone.Tap("Дальше", true);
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
				phone.Tap("Дальше", true);
				// With every field empty, the email is the one named; once the four text fields
				// are filled, the country is named next.
				Assert.Contains("\"Вы не указали адрес электронной почты\"", phone.Tap("Отправить", true));
				phone.Tap("OK", true);
				phone.Do("type " + Field(phone, "\"EMail\"") + " sidorov@example.com");
				phone.Do("type " + Field(phone, "\"фамилия\"") + " Сидоров");
				phone.Do("type " + Field(phone, "\"имя\"") + " Пётр");
				phone.Do("type " + Field(phone, "\"отчество\"") + " Ильич");
				Assert.Contains("\"Вы не указали страну\"", phone.Tap("Отправить", true));
			}
		}

		[Fact]
		public void LogOutForgetsTheTokenAndOpensTheLoginPage()
		{
			using (var phone = new Phone())
			{
				phone.Tap("profil");
				phone.Until("Выйти из профиля");
				phone.Tap("Выйти из профиля", true);
				Assert.Contains("Вы действительно хотите выйти из вашего профиля?", phone.Display);
				phone.Tap("Да", true);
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
				phone.Tap("Удалить профиль", true);
				phone.Do("type " + Field(phone, "Для удаления профиля укажите пароль") + " 123456");
				phone.Tap("Удалить", true);
				phone.Until("Для авторизации или регистрации");
				// After deletion the server answers 403 to a phone-login request for the same
				// user.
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
				phone.Tap("Настройки", true);
				// NumberAfter with " RSwitch" finds the switch that follows the caption rather
				// than the caption itself.
				phone.Do("tap " + phone.NumberAfter("Темная тема", " RSwitch"));
				// Under the dark theme the caption is drawn in white, FFFFFF.
				Assert.Contains("\"caption\": \"Темная тема\", \"captioncolor\": \"FFFFFF\"", phone.Display);
				Assert.Contains("[\"RenlevexDarkTheme\",\"Boolean\",\"True\"]", Properties(phone));
				// Tapping right_pic saves the card layout as RenlevexDoubleCard False.
				phone.Do("tap right_pic");
				Assert.Contains("[\"RenlevexDoubleCard\",\"Boolean\",\"False\"]", Properties(phone));

				phone.Tap("Старый дизайн приложения", true);
				phone.Until("Search (");
				phone.Tap("profil");
				phone.Until("Новый дизайн приложения");
				phone.Tap("Новый дизайн приложения", true);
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
				phone.Tap("Внешний вид", true);
				// Choosing layout 3 and entering the program opens StartPage1 and saves menutype
				// as 3.
				phone.Tap("3", true);
				phone.Until("Войти в программу");
				phone.Tap("Войти в программу", true);
				phone.Until("StartPage1 (");
				Assert.Contains("[\"menutype\",\"String\",\"3\"]", Properties(phone));
			}
		}

		[Fact]
		public void CarSelectionModeGarageOpensTheGaragePageForTheCar()
		{
			// CarId 700 among the starting properties gives the app a current car to open the
			// garage page for.
			var properties = new Dictionary<string, object>(Phone.OldDesign) { { "CarId", "700" } };
			using (var phone = new Phone(properties: properties))
			{
				phone.Until("Search (");
				phone.Tap("profil");
				phone.Until("Режим выбора транспортного средства");
				Assert.Contains("\"right\": \"гараж\"", phone.Tap("Режим выбора транспортного средства", true));
				phone.Tap("search");
				phone.Until("Volkswagen Polo");
				phone.Tap("Volkswagen Polo седан 1.6 MPI МКПП 2014", true);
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
				phone.Tap("Настройки", true);
				int version = phone.NumberAfter("Версия приложения", " RLabel");
				// Four taps on the version send nothing; the fifth tap sends the log and shows the
				// success text.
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
				// The profile is blocked directly on the server with the user's token, and
				// EnsureSuccessStatusCode throws if the server refuses. The app's next request
				// with its kept token then brings back the login page.
				Post(phone.Server + "/Mobile/v232/Profile/Block", "{\"password\":\"123456\"}", Phone.Token(phone.Server, Phone.User)).EnsureSuccessStatusCode();
				phone.Tap("profil");
				phone.Until("Для авторизации или регистрации");
			}
		}
	}
}
