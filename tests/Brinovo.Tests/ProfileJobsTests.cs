// Tests of the jobs of VIN requests, the notepad, offices, the profile, messages, news and dictation: the app as the
// Launcher starts it, driven through its screen, against a shop's server of its own (Phone).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brinovo.Tests
{
	/// <summary>
	/// Each test runs against a server of its own, so data it changes does not carry over.
	/// </summary>
	public class ProfileJobsTests
	{
		// The old design (the menu of Search(18)), with the user's car chosen before.
		static Phone OldDesign() => new Phone(properties: new Dictionary<string, object>(Phone.OldDesign) { { "CarId", "700" } });

		// The entry that follows its caption on the display (a TornevioEdit's prefix, then its field).
		static int Entry(Phone phone, string caption) => phone.NumberOf(caption) + 1;

		// Whether the TornevioButton that shows the caption can't be tapped.
		static bool Disabled(Phone phone, string caption)
		{
			string[] lines = phone.Display.Split('\n');
			int at = Array.FindIndex(lines, l => l.Contains("RLabel \"" + caption + "\""));
			// The button is the last TornevioButton above the caption. A missing caption leaves
			// nothing to take, and Last throws.
			return lines.Take(at).Last(l => l.Contains("TornevioButton")).Contains("(disabled)");
		}

		// Whether the switch that follows the caption is on.
		static bool SwitchOn(Phone phone, string caption)
		{
			string[] lines = phone.Display.Split('\n');
			int at = Array.FindIndex(lines, l => l.Contains("\"" + caption + "\""));
			// A missing caption gives -1, which skips nothing, so the first switch of the page is
			// read.
			return lines.Skip(at).First(l => l.Contains("_switch_")).Contains("_switch_on");
		}

		// The home page's tile "Поможем подобрать артикул": TornevioSearch(2) with the car's earlier requests.
		static void OpenVinRequests(Phone phone)
		{
			// The home page loads from the server, so the tile is waited for before the tap.
			phone.Until("Подобрать");
			phone.Tap("Подобрать");
			phone.Until("Подбирали ранее");
		}

		// The garage's notepad, a new entry there with the brand found for GDB1550; the number of its part number's entry.
		static int NewNoteFoundByPartNumber(Phone phone)
		{
			phone.Tap("garazh");
			phone.Until("Открыть блокнот");
			phone.Tap("Открыть блокнот");
			phone.Tap("Добавить запись в блокнот");
			// Read once while the new entry is open; callers type into the same number again.
			int art = Entry(phone, "артикул");
			phone.Do("type " + art + " GDB1550");
			phone.Tap("Найти");
			phone.Until("\"TRW\"");
			return art;
		}

		static void OpenProfile(Phone phone, string tab)
		{
			phone.Tap("profil");
			phone.Until("Личные данные");
			phone.Tap(tab);
		}

		// The VIN requests: the home page's tile leads to TornevioSearch(2); a part from the suggestions, its variants, the request sent
		// (POST Vin) shows under "Подбирали ранее" and is cancelled from its row (DELETE Vin {QueryId}).
		[Fact]
		public void VinRequestGoesToTheManagersAndCanBeCancelled()
		{
			using (var phone = new Phone())
			{
				OpenVinRequests(phone);
				phone.Type("Название детали, аксессуара ...", "Амор");
				phone.Tap("Амортизатор");
				phone.Until("Добавить в запрос");
				phone.Tap("передний");
				phone.Tap("правый");
				phone.Tap("Добавить в запрос");
				phone.Until("Новый запрос");
				phone.Tap("Отправить запрос");
				phone.Until("\"Новый\"");

				phone.Tap("Амортизатор передний правый");
				phone.Tap("Отменить запрос");
				// The other request shows once the list has reloaded, and only then is the
				// cancelled one checked for.
				phone.Until("Амортизатор передний левый");
				Assert.DoesNotContain("Амортизатор передний правый", phone.Display);
			}
		}

		[Fact]
		public void VinRequestWantsAPartNameOfThreeLettersAtLeast()
		{
			using (var phone = new Phone())
			{
				OpenVinRequests(phone);
				// Two letters are too few for a part name.
				phone.Type("Название детали, аксессуара ...", "Ам");
				phone.Tap("Добавить");
				phone.Until("Необходимо указать название запчасти");
			}
		}

		// The notepad: the garage's notepad of the car: a new entry found by its part number (PUT Notepad, the count as set), then
		// deleted from its product popup (DELETE Notepad).
		[Fact]
		public void NotepadOfTheCarTakesAnEntryAndLetsItGo()
		{
			using (var phone = new Phone())
			{
				NewNoteFoundByPartNumber(phone);
				phone.Tap("PLUS");
				phone.Tap("Добавить");
				phone.Until("TRW GDB1550");
				// One tap of PLUS gives a count of 2.
				Assert.Contains("\"2 шт.\"", phone.Display);

				phone.Tap("TRW GDB1550");
				phone.Tap("Удалить");
				Assert.DoesNotContain("TRW GDB1550", phone.Display);
				// Deleting one entry leaves the other entry of the server's data.
				Assert.Contains("KNECHT OC90", phone.Display);
			}
		}

		// The garage of a car whose notepad is empty: the first entry, added from the garage page, opens the notepad there.
		[Fact]
		public void EmptyNotepadOfTheCarTakesItsFirstEntryFromTheGarage()
		{
			// The notepad is emptied in the server data before the app starts.
			using (var phone = new Phone(data: d => ((JArray)d["Notepad"]).Clear()))
			{
				phone.Tap("garazh");
				phone.Until("Добавить запись");
				phone.Tap("Добавить запись");
				phone.Do("type " + Entry(phone, "артикул") + " GDB1550");
				phone.Tap("Найти");
				phone.Until("\"TRW\"");
				phone.Tap("Добавить");
				phone.Until("Открыть блокнот");
			}
		}

		[Fact]
		public void NotepadEntryWithoutPartNumberIsRefused()
		{
			using (var phone = new Phone())
			{
				int art = NewNoteFoundByPartNumber(phone);
				// A type command with no value leaves the field empty.
				phone.Do("type " + art);
				phone.Tap("Добавить");
				phone.Until("Вы не указали артикул");
			}
		}

		// The office: the office card (GET Office/{Id}) with its phone to call, then another main office (POST Profile/Office).
		[Fact]
		public void OfficeCardShowsTheOfficeAndTheMainOfficeIsChanged()
		{
			// The fix is in Saint Petersburg, near the Nevsky office.
			using (var phone = new Phone(location: "59.93,30.36"))
			{
				OpenProfile(phone, "Офис и баланс");
				phone.Until("Информация");
				phone.Tap("Информация");
				phone.Until("г. Москва, Ленинский пр-т, д. 10");
				Assert.Contains("Пн-Пт 9:00-20:00, Сб-Вс 10:00-18:00", phone.Display);
				phone.Tap("+7 (495) 123-45-67");
				// The dialer gets the number as digits only.
				phone.LogShows("Launcher: open tel:+74951234567");

				// the list starts with the office nearest to the phone (in Saint Petersburg)
				string offices = phone.Tap("Изменить основной офис");
				// Cut to the popup, so offices on the page behind it don't count.
				offices = offices.Substring(offices.IndexOf("#ExPopup_back_ChangeOfficeCard"));
				// Saint Petersburg must be found and come before Moscow.
				Assert.InRange(offices.IndexOf("Санкт-Петербург, Невский проспект"), 0, offices.IndexOf("Москва, Ленинский проспект"));
				phone.Tap("Санкт-Петербург, Невский проспект");
				phone.Until("office2.png");
				Assert.DoesNotContain("office1.png", phone.Display);
			}
		}

		// The personal data: a new phone number confirmed by the SMS code (POST Profile/Contact, PUT /Profile/Validate/Phone).
		[Fact]
		public void PhoneNumberIsChangedWithTheCodeFromTheSms()
		{
			using (var phone = new Phone())
			{
				OpenProfile(phone, "Личные данные");
				phone.Until("+7(999)123-45-67");
				phone.Tap("Телефон");
				phone.Until("Получить код");
				phone.Do("type " + Entry(phone, "+7") + " 9995554433");
				phone.Tap("Получить код");
				phone.Until("Код из SMS");
				string code;
				// Read under SignInLock, as Token reads its codes.
				lock (Phone.SignInLock) code = Brinovo.Server.Sms.Last("+79995554433");
				phone.Do("type " + Entry(phone, "Код из SMS") + " " + code);
				phone.Tap("Изменить телефон");
				phone.Until("Мобильный телефон изменен");
			}
		}

		// The new e-mail's rule: "Изменить" waits for an address with one @ and a dot after it; a new address waits for its confirmation.
		[Fact]
		public void NewEmailMustLookLikeOneAndWaitsForItsConfirmation()
		{
			using (var phone = new Phone())
			{
				OpenProfile(phone, "Личные данные");
				phone.Until("ivanov@example.com");
				phone.Tap("Email");
				phone.Until("Введите новый EMail");
				int field = Entry(phone, "EMail");
				// Without @ the address is refused.
				phone.Do("type " + field + " ivan.example.com");
				Assert.True(Disabled(phone, "Изменить"), phone.Display);
				// With no dot after @ the address is refused.
				phone.Do("type " + field + " ivan@example");
				Assert.True(Disabled(phone, "Изменить"), phone.Display);

				phone.Do("type " + field + " ivan@example.org");
				phone.Tap("Изменить");
				phone.Until("На почту ivan@example.org отправлено письмо для подтверждения.");
				phone.Tap("OK");
				phone.Until("Ожидается подтверждение электронной почты ivan@example.org");
			}
		}

		// The buyer's status: the buyer's status shows the user's price level among the four.
		[Fact]
		public void BuyerStatusMarksTheUsersPriceLevel()
		{
			using (var phone = new Phone())
			{
				OpenProfile(phone, "Личные данные");
				phone.Until("\"Интернет\"");
				phone.Tap("Интернет");
				phone.Until("Статус покупателя");
				// The four price levels are labels styled with Arial.
				string[] levels = phone.Display.Split('\n').Where(l => l.Contains("font-family:Arial")).ToArray();
				Assert.Equal(4, levels.Length);
				Assert.Contains("color:#0C22ED; font-size: 14\">Интернет<", levels[0]);
				// The user's level is first and the only one in the mark colour.
				Assert.Equal(1, levels.Count(l => l.Contains("#0C22ED")));
			}
		}

		// The loyalty barcode: the personal data show the loyalty card's barcode (GET Profile/BarCode) to show in a shop.
		[Fact]
		public void PersonalDataShowTheLoyaltyBarcode()
		{
			using (var phone = new Phone())
			{
				OpenProfile(phone, "Личные данные");
				phone.Until("Image (picture)");
				string[] lines = phone.Display.Split('\n');
				int at = Array.FindIndex(lines, l => l.Contains("Покажите штрихкод сотруднику магазина"));
				// The last Image above the hint is the barcode.
				Assert.Contains("Image (picture)", lines.Take(at).Last(l => l.TrimStart().StartsWith("Image")));
			}
		}

		// The messages: a push the server holds is fetched at the start (GET Profile/Notifications/Push), kept in messages.jsn and read
		// in the inbox that the profile's "Сообщения" opens; "delete all" empties it. (No push can arrive here while the app
		// runs: Firebase is a stand-in.)
		[Fact]
		public void PushesKeptOnThePhoneAreReadInTheInbox()
		{
			var push = new JObject { ["Message"] = "Заказ 5001 готов к выдаче", ["tag"] = "order", ["SendedDateString"] = "02.06.2025 10:00" };
			using (var phone = new Phone(data: d => d["Users"][0]["Pushes"] = new JArray(push)))
			{
				OpenProfile(phone, "Личные данные");
				phone.Until("Сообщения");
				string cell = phone.Display.Substring(phone.Display.IndexOf("TornevioCell #messages"));
				// The unread count is the "1" within the messages cell, before the barcode hint.
				Assert.Contains("LPLabel \"1\"", cell.Substring(0, cell.IndexOf("Покажите штрихкод")));
				phone.Tap("Сообщения");
				phone.Until("Непрочитанные собщения");
				Assert.Contains("\"Заказ 5001 готов к выдаче\"", phone.Display);
				Assert.Contains("\"02.06.2025 10:00\"", phone.Display);

				// The right button of the header asks to delete all messages.
				phone.Tap("right");
				phone.Until("Вы действительно хотите удалить все сообщения из списка?");
				phone.Do("answer Да");
				phone.Until("У вас нет непрочитанных сообщений");
			}
		}

		// The notification settings: the switches of a notification are saved (POST Profile/Notifications) and come back from the server.
		[Fact]
		public void NotificationSubscriptionIsSaved()
		{
			using (var phone = new Phone())
			{
				OpenProfile(phone, "Настройки");
				phone.Until("Новости и акции");
				phone.Tap("Новости и акции");
				phone.Until("Сохранить");
				// Email starts on.
				Assert.True(SwitchOn(phone, "Email"));
				// The switch is the element after its caption.
				phone.Do("tap " + (phone.NumberOf("Email") + 1));
				Assert.False(SwitchOn(phone, "Email"));
				phone.Tap("Сохранить");
				phone.Tap("Новости и акции");
				phone.Until("Сохранить");
				// After saving and reopening from the server, Email stays off and Push stays on.
				Assert.False(SwitchOn(phone, "Email"));
				Assert.True(SwitchOn(phone, "Push"));
			}
		}

		// The news: the news of the main office (GET Document/{DomainId}/{OfficeId}) open in the browser; an office without news says so.
		[Fact]
		public void OfficeNewsOpenInTheBrowser()
		{
			using (var phone = new Phone())
			{
				OpenProfile(phone, "Офис и баланс");
				phone.Until("Новости офиса");
				phone.Tap("Новости офиса");
				phone.Until("Офис на Ленинском работает в праздники");
				Assert.Contains("\"28.04.2025\"", phone.Display);
				phone.Tap("Офис на Ленинском работает в праздники");
				phone.LogShows("android.intent.action.VIEW https://www.parts-shop.example/news/2");
			}
		}

		// The news: the version file's news are shown once at the start (TornevioNews), then the home page.
		[Fact]
		public void WhatsNewOfTheVersionIsShownAtTheStart()
		{
			var news = new JArray(
				new JObject { ["image"] = "news1.png", ["Text"] = "Журнал расходов|Статистика пробега" },
				new JObject { ["image"] = "news2.png", ["Text"] = "Тёмная тема" });
			using (var phone = new Phone(data: d => d["Version"]["News"] = news))
			{
				phone.Until("Журнал расходов");
				// The news page comes before the home page.
				Assert.StartsWith("TornevioNews", phone.Display);
				phone.Tap("Дальше");
				phone.Until("Начать");
				phone.Tap("Начать");
				phone.Until("ВСЕ КАТЕГОРИИ");
				Assert.StartsWith("TornevioStart", phone.Display);
			}
		}

		// The VIN requests, old design: QVin lists the requests (GET Vin/{CarId}); the manager's question is answered with a comment
		// (Detail, POST Vin/Query), which may not be empty. The new design's "Ответить" only reloads the list.
		[Fact]
		public void ManagersQuestionIsAnsweredFromTheOldVinRequests()
		{
			using (var phone = OldDesign())
			{
				phone.Until("Помочь подобрать артикул");
				phone.Tap("Помочь подобрать артикул");
				phone.Until("Уточните, пожалуйста: подвеска стандартная или для плохих дорог?");
				phone.Tap("Уточните, пожалуйста: подвеска стандартная или для плохих дорог?");
				phone.Until("Отправить комментарий");
				phone.Tap("Отправить комментарий");
				// An empty comment is refused with an alert, dismissed below.
				phone.Until("Поле \"Комментарий\" не заполнено");
				phone.Do("answer OK");
				phone.Type("Комментарий", "Стандартная");
				phone.Tap("Отправить комментарий");
				phone.Until("Ваш ответ: Стандартная");
			}
		}

		// The notepad, old design: the notepad Search(9) and its NoteDialog: no entry without a part number; the brand found by it
		// (GET Price/Catalogs/{art}), the entry kept (PUT Notepad).
		[Fact]
		public void OldNotepadTakesAnEntryFoundByItsPartNumber()
		{
			using (var phone = OldDesign())
			{
				phone.Until("Блокнот");
				phone.Tap("Блокнот");
				phone.Until("Записи для этого автомобиля");
				phone.Tap("right");
				phone.Until("Новая запись");
				// Without a part number the entry is refused.
				phone.Tap("Добавить в блокнот");
				phone.Until("Вы не указали артикул");
				phone.Do("answer OK");
				phone.Type("Артикул", "BKR6E");
				// The image beside the part number searches for its brand.
				phone.Tap("rightimage");
				phone.Until("\"NGK\"");
				phone.Tap("Добавить в блокнот");
				phone.Until("NGK BKR6E");
			}
		}

		// The manager (old design only): "Ваш менеджер" (GET Profile/Manager/{OfficeId}), reached by the search line's keyword; its
		// e-mail and phone open the mail and the dialer.
		[Fact]
		public void ManagerIsWrittenToAndCalled()
		{
			using (var phone = OldDesign())
			{
				phone.Until("Артикул, название запчасти и т.д.");
				// Typing this keyword in the search line opens the manager's card.
				phone.Type("Артикул, название запчасти и т.д.", "менеджер");
				phone.Until("Анна Смирнова");
				phone.Tap("anna@parts-shop.example");
				phone.LogShows("Launcher: open mailto:anna@parts-shop.example");
				phone.Tap("+7 (495) 123-45-68");
				phone.LogShows("Launcher: open tel:+74951234568");
			}
		}

		// The personal data, old design: the home region Profile(6): a city is required, then the SMS code (POST Profile/City,
		// PUT /Profile/Validate/City).
		[Fact]
		public void HomeRegionIsChangedWithTheCodeFromTheSms()
		{
			using (var phone = OldDesign())
			{
				phone.Until("Артикул, название запчасти и т.д.");
				phone.Tap("profil");
				phone.Until("Домашний регион");
				phone.Tap("Домашний регион");
				phone.Until("Продолжить");
				phone.Tap("Регион");
				phone.Until("Регионы");
				phone.Tap("Санкт-Петербург");
				phone.Until("Продолжить");
				phone.Tap("Продолжить");
				// The region alone is refused; a city is required.
				phone.Until("Город не указан");
				phone.Do("answer OK");
				phone.Tap("Город");
				phone.Until("Города");
				phone.Tap("Санкт-Петербург");
				lock (Phone.SignInLock)   // the code goes to the user's phone, as the sign-in codes of other tests do
				{
					// The code is sent and read within one lock, so no other sign-in for the same
					// number comes in between.
					phone.Tap("Продолжить");
					phone.Until("Подтвердить");
					phone.Do("type " + phone.NumberOf("Entry") + " " + Brinovo.Server.Sms.Last(Phone.User));
					phone.Tap("Подтвердить");
					phone.Until("Домашний регион изменен");
				}
				phone.Do("answer OK");
				phone.Until("\"Санкт-Петербург\"");
			}
		}

		// The dictation (old design only): the dictation button of the new request's part name (Search(3)) opens the listening popup;
		// with no speech recognizer here nothing is heard, and a second tap closes it (the name is typed instead).
		[Fact]
		public void DictationOfThePartNameListensAndIsClosedAgain()
		{
			using (var phone = OldDesign())
			{
				phone.Until("Помочь подобрать артикул");
				phone.Tap("Помочь подобрать артикул");
				phone.Until("Подбор артикула");
				phone.Tap("right");
				phone.Until("Поиск артикула");
				phone.Tap("rightbutton");
				// While listening, the button shows its speech-off picture.
				Assert.Contains("#rightbutton text_speechoff.png", phone.Display);
				// The listening popup appears only after a delay.
				phone.Do("wait 1000");
				Assert.Contains("#speechpopup", phone.Display);
				phone.Tap("rightbutton");
				Assert.Contains("#rightbutton text_speech.png", phone.Display);
				Assert.DoesNotContain("#speechpopup", phone.Display);
			}
		}
	}
}
