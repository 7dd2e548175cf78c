// The jobs of the car and garage as the user runs them on the phone: the app started by the Launcher
// against a shop's server of its own, driven through the screen.
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Xunit;

namespace Brinovo.Tests
{
	public class GarageJobsTests
	{
		/// <summary>
		/// Has no Mileage; the mileage test adds one by replacing the closing brace.
		/// </summary>
		const string Lada = "{\"CarType\":\"1\",\"Year\":\"2017\",\"Vin\":\"XTAGFL110HY012345\",\"HP\":\"106\",\"ProducerId\":\"12\",\"ModelId\":\"120\",\"ModelTypeId\":\"1200\"}";
		/// <summary>
		/// The "Сохранить" button as Display shows it when disabled.
		/// </summary>
		const string SaveDisabled = @"TornevioButton \(disabled\)\s+Frame \(disabled\)\s+RLabel ""Сохранить""";

		// The Polo (car 700) is the current car since an earlier start.
		static Dictionary<string, object> Polo => new Dictionary<string, object> { { "CarId", "700" } };

		// The user's garage on the shop's server, changed or read from elsewhere (the site, another phone).
		static string Garage(Phone phone, HttpMethod method, string path, string body = null)
		{
			using (HttpClient http = new HttpClient())
			{
				var request = new HttpRequestMessage(method, phone.Server + "/Mobile/v232/" + path);
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Phone.Token(phone.Server, Phone.User));
				if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
				HttpResponseMessage answer = http.SendAsync(request).Result;
				// The path and status go into the message, so a failed server call names itself.
				Assert.True(answer.IsSuccessStatusCode, path + ": " + answer.StatusCode);
				return answer.Content.ReadAsStringAsync().Result;
			}
		}

		static void OpenGarage(Phone phone, string shown)
		{
			phone.Tap("garazh");
			phone.Until(shown);
		}

		// The garage
		[Fact]
		public void CarMenuSwitchesTheCurrentCarOfTheGarage()
		{
			using (var phone = new Phone())
			{
				Garage(phone, HttpMethod.Post, "Car/Create", Lada);
				// The Polo's VIN shows it is still the current car before the switch.
				OpenGarage(phone, "VIN (кузов №) XW8ZZZ61ZEG012345");
				phone.Tap("Volkswagen Polo седан 1.6 MPI МКПП 2014");
				phone.Until("Выбор автомобиля");
				phone.Tap("LADA Vesta 1.6 2017");
				phone.Until("VIN (кузов №) XTAGFL110HY012345");
				Assert.Contains("RLabel \"LADA Vesta 1.6 2017\"", phone.Display);
			}
		}

		// The garage in the old design: the car dialog of a page that shows the car; the page shows the car chosen.
		[Fact]
		public void OldDesignCarDialogSwitchesTheCarOfThePage()
		{
			using (var phone = new Phone(properties: Phone.OldDesign))
			{
				Garage(phone, HttpMethod.Post, "Car/Create", Lada);
				phone.Tap("catalog");
				phone.Until("Запчасти для ТО");
				phone.Tap("Запчасти для ТО");
				phone.Until("Отменить");
				phone.Tap("LADA Vesta 1.6 2017");
				phone.Tap("Запчасти для ТО");
				phone.Until("XTAGFL110HY012345");
				phone.Tap("LADA Vesta 1.6 2017");
				phone.Until("Отменить");
				phone.Tap("Volkswagen Polo седан 1.6 MPI МКПП 2014");
				phone.Until("VAG, Фильтр масляный (оригинал)");
				Assert.Contains("\"2014\\nXW8ZZZ61ZEG012345\"", phone.Display);
			}
		}

		// Adding a car
		[Fact]
		public void NewCarFoundByItsVinJoinsTheGarageAsTheCurrentCar()
		{
			using (var phone = new Phone(properties: Polo))
			{
				OpenGarage(phone, "VIN (кузов №) XW8ZZZ61ZEG012345");
				phone.Tap("Новая");
				phone.Until("Новый автомобиль");
				phone.Do("type " + (phone.NumberOf("Vin №") + 1) + " XTAGFL110HY012345");
				phone.Tap("Найти");
				phone.Until("ВАЗ-21129 1.6 106 л.с.");
				phone.Do("type " + (phone.NumberOf("Пробег (км)") + 1) + " 54000");
				phone.Tap("Добавить");
				phone.Until("VIN (кузов №) XTAGFL110HY012345");
				Assert.Contains("RLabel \"LADA Vesta 1.6 2017\"", phone.Display);
			}
		}

		// Adding a car step by step: a VIN the shop doesn't know; the year and the make are picked from lists, the rest follows.
		[Fact]
		public void NewCarOfAnUnknownVinIsPickedStepByStep()
		{
			using (var phone = new Phone(properties: Polo))
			{
				OpenGarage(phone, "Новая");
				phone.Tap("Новая");
				phone.Until("Новый автомобиль");
				phone.Do("type " + (phone.NumberOf("Vin №") + 1) + " JTDKB20U503012345");
				phone.Tap("Найти");
				phone.Until("Модель двигателя");
				phone.Do("tap " + (phone.NumberOf("Год выпуска") + 1));
				phone.Tap("2018");
				phone.Do("tap " + (phone.NumberOf("Марка") + 1));
				phone.Tap("Toyota");
				phone.Until("A25A-FKS 2.5 181 л.с.");
				phone.Do("type " + (phone.NumberOf("Пробег (км)") + 1) + " 12000");
				phone.Tap("Добавить");
				phone.Until("VIN (кузов №) JTDKB20U503012345");
				Assert.Contains("RLabel \"Toyota Camry (XV70) 2.5 2018\"", phone.Display);
			}
		}

		// Adding a car in the old design: the car dialog's new-car tile opens CarAdd; its checks, then POST Car/Create.
		[Fact]
		public void OldDesignCarAddWantsAValidVinAndAWholePower()
		{
			// A copy of Phone.OldDesign, so adding CarId leaves the shared dictionary as it is.
			using (var phone = new Phone(properties: new Dictionary<string, object>(Phone.OldDesign) { { "CarId", "700" } }))
			{
				phone.Tap("catalog");
				phone.Until("Запчасти для ТО");
				phone.Tap("Volkswagen Polo седан 1.6 MPI МКПП 2014");
				phone.Until("Отменить");
				phone.Tap("NEW");
				phone.Until("Добавить автомобиль");
				Assert.Contains("Вы не указали VIN транспортного средства", phone.Tap("Добавить автомобиль"));
				phone.Do("answer OK");
				// Type puts "№-№" into the VIN field, which the check must reject.
				Assert.Contains("Вы указали некорректный VIN", phone.Type("00000000000000000", "№-№"));
				phone.Do("answer OK");
				phone.Type("№-№", "XTAGFL110HY012345");
				phone.Until("ВАЗ-21129 1.6 106 л.с.");
				phone.Tap("Модель двигателя");
				phone.Tap("ВАЗ-21129 1.6 106 л.с.", true); // the engine's power with it
				// A fractional power must be refused when the car is added.
				phone.Type("106", "106.5");
				Assert.Contains("должно содержать ЦЕЛОЕ ЧИСЛО лошадиных сил", phone.Tap("Добавить автомобиль"));
				phone.Do("answer OK");
				phone.Type("106.5", "106");
				phone.Tap("Добавить автомобиль");
				phone.Until("LADA Vesta 1.6 2017");
			}
		}

		// Removing a car
		[Fact]
		public void GarageRemovesTheCarOnlyOnceTheUserSaysYes()
		{
			using (var phone = new Phone(properties: Polo))
			{
				OpenGarage(phone, "Удалить из гаража");
				phone.Tap("Удалить из гаража");
				phone.Until("Вы действительно хотите удалить этот автомобиль из Вашего гаража?");
				phone.Tap("Нет");
				// After "Нет" the car is still in the garage on the server.
				Assert.Contains("XW8ZZZ61ZEG012345", Garage(phone, HttpMethod.Get, "Car/1/99"));
				phone.Tap("Удалить из гаража");
				phone.Until("Вы действительно хотите удалить этот автомобиль из Вашего гаража?");
				phone.Tap("Да");
				Stopwatch clock = Stopwatch.StartNew();
				while (phone.Display.Contains("XW8ZZZ61ZEG012345") && clock.ElapsedMilliseconds < 30000) phone.Do("wait 300");
				Assert.DoesNotContain("Volkswagen", phone.Display);
				Assert.DoesNotContain("Календарь ТО", phone.Display);
				// Deletion must reach the server, leaving an empty list.
				Assert.Equal("{\"Items\":[]}", Garage(phone, HttpMethod.Get, "Car/1/99"));
			}
		}

		// The car's card
		[Fact]
		public void VinRowOpensTheCarSpecifications()
		{
			using (var phone = new Phone(properties: Polo))
			{
				OpenGarage(phone, "VIN (кузов №) XW8ZZZ61ZEG012345");
				phone.Tap("VIN (кузов №) XW8ZZZ61ZEG012345");
				phone.Until("CWVA 1.6 110 л.с.");
				Assert.Contains("\"85000 км\"", phone.Display);
			}
		}

		// The maintenance parts
		[Fact]
		public void GarageShowsTheMaintenancePartsOfTheCar()
		{
			using (var phone = new Phone(properties: Polo))
			{
				OpenGarage(phone, "Покажем запчасти для ТО на этот автомобиль.");
				phone.Tap("Показать");
				phone.Until("Основной каталог");
				Assert.Contains("\"03C115561H\"", phone.Display);
				Assert.Contains("\"Дополнительный каталог\"", phone.Display);
			}
		}

		// The maintenance parts: no car in the garage, and a car the shop has no maintenance catalogue for (a KAMAZ truck).
		[Fact]
		public void MaintenanceCatalogSaysSoWithoutACarOrACatalogForIt()
		{
			using (var phone = new Phone(phone: "+79997654321"))
			{
				phone.Tap("Запчасти для ТО");
				phone.Until("Просмотр каталога возможен только для автомобиля в гараже.");
			}
			using (var phone = new Phone())
			{
				// Removes the Polo, so the KAMAZ truck added next is the only car.
				Garage(phone, HttpMethod.Delete, "Car", "{\"CarId\":\"700\"}");
				Garage(phone, HttpMethod.Post, "Car/Create", "{\"CarType\":\"2\",\"Year\":\"2015\",\"Vin\":\"XTC549000F1234567\",\"HP\":\"400\",\"ProducerId\":\"13\",\"ModelId\":\"130\"}");
				phone.Tap("Запчасти для ТО");
				phone.Until("Для этого автомобился, к сожалению, у нас нет каталога ТО");
			}
		}

		// The service calendar: a new car's calendar gives its mileage with the day it was entered and the next TO with its date; the mileage;
		// "Сохранить" stays off until the mileage is above zero. The phone has no current car yet: the calendar waits for the garage.
		[Fact]
		public void GarageSavesTheMileageOnceItIsAboveZero()
		{
			using (var phone = new Phone())
			{
				Garage(phone, HttpMethod.Delete, "Car", "{\"CarId\":\"700\"}");
				Garage(phone, HttpMethod.Post, "Car/Create", Lada.Replace("}", ",\"Mileage\":\"54000\"}"));
				OpenGarage(phone, "Редактировать пробег");
				// The mileage was entered today, so today's date goes with it.
				Assert.Matches(@"""54 000 км\s*\\n" + System.DateTime.Today.ToString("dd.MM.yyyy") + @"""", phone.Display);
				// The next TO is at 60 000 km, past the 54 000 km entered.
				Assert.Matches(@"""60 000 км\s*\\n\d\d\.\d\d\.\d{4}""", phone.Display);
				phone.Tap("Редактировать пробег");
				phone.Until("Пробег в км.");
				int field = phone.NumberOf("Пробег в км.") + 1;
				// Zero keeps "Сохранить" disabled; 90 000 enables it.
				Assert.Matches(SaveDisabled, phone.Do("type " + field + " 0"));
				Assert.DoesNotMatch(SaveDisabled, phone.Do("type " + field + " 90000"));
				phone.Tap("Сохранить");
				phone.Until("90 000 км");
			}
		}

		// The service calendar in the old design: the calendar of the maintenance catalogue, its car row asks the mileage (not zero).
		[Fact]
		public void OldDesignServiceCalendarTakesTheMileageButNotZero()
		{
			using (var phone = new Phone(properties: new Dictionary<string, object>(Phone.OldDesign) { { "CarId", "700" } }))
			{
				phone.Tap("catalog");
				phone.Until("Запчасти для ТО");
				phone.Tap("Запчасти для ТО");
				phone.Until("Дополнительный каталог");
				phone.Tap("right");
				phone.Until("ТО-7: 105 000 км");
				phone.Tap("Volkswagen Polo седан 1.6 MPI МКПП 2014");
				phone.Until("Пробег в км.");
				// In the old design the text is typed into the labelled element itself, not the
				// one after it.
				int field = phone.NumberOf("Пробег в км.");
				Assert.Contains("Вы не указали пробег автомобиля", phone.Do("type " + field + " 0"));
				phone.Do("answer OK");
				phone.Do("type " + field + " 95000");
				phone.Until("95 000 км");
			}
		}

		// The service calendar: the service calendar, a service's works and the parts each needs.
		[Fact]
		public void ServiceCalendarShowsTheWorksAndPartsOfAService()
		{
			using (var phone = new Phone(properties: Polo))
			{
				OpenGarage(phone, "Показать календарь");
				phone.Tap("Показать календарь");
				phone.Until("ТО-7: 105 000 км");
				phone.Tap("ТО-7: 105 000 км");
				phone.Until("Замена моторного масла и масляного фильтра");
				Assert.Contains("\"Оригинальный\"", phone.Display);
				Assert.Contains("\"Бюджетный вариант\"", phone.Display);
			}
		}
	}
}
