// The catalogue jobs as the user does them on the phone: the substitutes, accessory, oil,
// universal and original catalogues of the new design, and the old design's catalogues from its "Каталоги" tab.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brinovo.Tests
{
	public class CatalogJobsTests
	{
		// The substitutes catalogue: the substitutes catalogue of the car; the part name filters its groups, a group lists the parts that fit.
		[Fact]
		public void SubstitutesCatalogFindsGroupByPartName()
		{
			using (var phone = new Phone())
			{
				phone.Tap("Запчасти для легковых");
				phone.Until("LPLabel \"Масла и жидкости\"");
				phone.Type("Название детали", "колодк");
				phone.Until("LPLabel \"Тормозные колодки\"");
				Assert.DoesNotContain("LPLabel \"Масла и жидкости\"", phone.Display);
				phone.Tap("Тормозные колодки");
				phone.Until("TRW GDB1550");
				Assert.Contains("LPLabel \"Передняя\"", phone.Display);
				phone.Tap("TRW GDB1550");
				phone.Until("Перейти к товару");
			}
		}

		// The accessories catalogue: the accessory groups of the car, a group's products, one product's card.
		[Fact]
		public void AccessoriesCatalogShowsGroupProducts()
		{
			using (var phone = new Phone())
			{
				phone.Tap("Аксессуары");
				phone.Until("LPLabel \"Щётки стеклоочистителя\"");
				phone.Tap("Щётки стеклоочистителя");
				phone.Until("BOSCH 3397118979");
				Assert.Contains("Подходит для Volkswagen Polo седан 1.6 MPI МКПП 2014", phone.Display);
				phone.Tap("BOSCH 3397118979");
				phone.Until("Перейти к товару");
			}
		}

		// The oils catalogue: an oil of the car sold in two packs: the volume is chosen, then the chosen pack's prices.
		[Fact]
		public void OilCatalogAsksForTheVolume()
		{
			using (var phone = new Phone())
			{
				phone.Tap("МАСЛА");
				phone.Until("MOBIL ESP5W30");
				Assert.Contains("LPLabel \"3,6 л.\"", phone.Display);
				phone.Tap("MOBIL ESP5W30");
				phone.Until("Выбор объема");
				phone.Tap("1 л");
				phone.Tap("Выбрать");
				phone.Until("Перейти к товару");
				phone.Tap("Перейти к товару");
				phone.Until("MOBIL 152565");
				Assert.Contains("1150 руб.", phone.Display);
			}
		}

		// The universal catalogue: a category of "ВСЕ КАТЕГОРИИ" in the universal catalogue, 50 to a page; a swipe at the end brings the rest.
		[Fact]
		public void UniversalCatalogLoadsNextPageOnScroll()
		{
			// Lighting adds 56 lamps, more than one page of 50.
			using (var phone = new Phone(data: Lighting))
			{
				OpenLamps(phone);
				Assert.Equal(50, Lamps(phone, 50).Count);
				// The bracketed number before the first lamp caption is that element's number in
				// Display; the scroll goes from there to the end of the list.
				phone.Do("scroll " + Regex.Match(phone.Display, @"\[(\d+)\] RLabel #\{ ""caption"": ""Лампа").Groups[1].Value);
				// 56 = 4 makers × 14 types; Distinct shows that the second page brought no
				// repeats.
				Assert.Equal(56, Lamps(phone, 56).Distinct().Count());
			}
		}

		// The universal catalogue: sorting starts the list again in the new order; a filter value keeps only what has it.
		[Fact]
		public void UniversalCatalogSortsAndFilters()
		{
			using (var phone = new Phone(data: Lighting))
			{
				OpenLamps(phone);
				Lamps(phone, 50);
				phone.Tap("Сортировка");
				phone.Tap("По цене, по возрастанию");
				phone.Tap("Сортировать");
				phone.Until("RLabel \"99 руб.\"");
				List<int> prices = Regex.Matches(phone.Display, @"RLabel ""(\d+) руб\.""").Select(m => int.Parse(m.Groups[1].Value)).ToList();
				// Price = 90 + n × 53 % 700; n = 53 gives 2 809 % 700 = 9, so 99 руб. is the
				// lowest.
				Assert.Equal(99, prices[0]);
				Assert.Equal(prices.OrderBy(p => p), prices);
				phone.Tap("Фильтры");
				// The value sits in the element right after its name.
				phone.Do("tap " + (phone.NumberOf("Производитель") + 1)); // the value beside the name
				phone.Until("HELLA");
				phone.Tap("OSRAM");
				Assert.Contains("RLabel \"OSRAM\"", phone.Display);
				phone.Tap("Фильтровать");
				// OSRAM has one lamp of each of the 14 types.
				Assert.All(Lamps(phone, 14), l => Assert.StartsWith("Лампа OSRAM", l));
			}
		}

		// The original catalogue: the ElCats catalogue of the car with its VIN: group, unit, the part on the unit's picture, its prices.
		[Fact]
		public void OriginalCatalogLeadsFromUnitPictureToPrices()
		{
			using (var phone = new Phone())
			{
				phone.Tap("Оригинальные");
				phone.Until("LPLabel \"Двигатель\"");
				phone.Tap("Двигатель");
				phone.Tap("Система смазки");
				phone.Until("Масляный фильтр, сливная пробка");
				// The unit's picture is found by its image address on the phone's server.
				phone.Tap(phone.Server + "/api/Image/10/601/small");
				phone.Until("labelpoint1|1");
				phone.Tap("labelpoint1|1");
				phone.Until("Перейти к товару");
				phone.Tap("Перейти к товару");
				phone.Until("VAG 03C115561H");
				// The prices page must now be on top.
				Assert.StartsWith("TornevioPrice", phone.Display);
			}
		}

		// The user's LADA (a car without ElCats), the current car.
		static Phone WithLada() => new Phone(properties: new Dictionary<string, object> { { "CarId", "701" } }, data: d => ((JArray)d["Cars"]).Add(JObject.Parse(
			"{ 'CarId': '701', 'UserId': '1', 'CarType': '1', 'Year': '2017', 'Vin': 'XTAGFL110HY012345', 'ProducerId': '12', 'ModelId': '120', 'ModelTypeId': '1200', 'EngineId': '6200' }")));

		// The Laximo catalogue of the LADA, found by its VIN: the car's card, group, unit picture, the part on it, its prices.
		[Fact]
		public void LaximoCatalogLeadsFromUnitPictureToPrices()
		{
			using (var phone = WithLada())
			{
				phone.Tap("Оригинальные");
				phone.Until("Выбрать");
				phone.Tap("Выбрать");
				phone.Until("LPLabel \"Двигатель\"");
				phone.Tap("Двигатель");
				phone.Tap("Система смазки");
				phone.Until(phone.Server + "/laximo/image/611/250.png");
				phone.Tap(phone.Server + "/laximo/image/611/250.png");
				phone.Until("labelpoint1|1");
				phone.Tap("labelpoint1|1");
				phone.Until("Перейти к товару");
				phone.Tap("Перейти к товару");
				phone.Until("BOSCH 0986452041");
				Assert.StartsWith("TornevioPrice", phone.Display);
				// back on the group tree, another group opens its own subgroups
				for (int i = 0; i < 3; i++) phone.Do("back");
				phone.Tap("Тормозная система");
				phone.Until("Передние тормоза");
			}
		}

		// A VIN typed by hand on the car's card of the Laximo catalogue: small letters and Cyrillic look-alikes are read as
		// Latin capitals, "Найти" waits for five signs, and the catalogue shows the car of that VIN.
		[Fact]
		public void LaximoCatalogFindsTheCarOfAVinTypedByHand()
		{
			using (var phone = WithLada())
			{
				phone.Tap("Оригинальные");
				phone.Until("Ввести VIN вручную");
				phone.Tap("Ввести VIN вручную");
				// The entry is the element right after its label.
				int vin = phone.NumberOf("Vin №") + 1;
				phone.Do("type " + vin + " хw8z");
				// Four signs are too few: "Найти" leaves the VIN popup open.
				Assert.Contains("#ExPopup_back_InputVin", phone.Tap("Найти"));
				// The Cyrillic "х" and the small letters come out as Latin capitals.
				Assert.Contains("REntry \"XW8ZZZ61ZEG012345\"", phone.Do("type " + vin + " хw8zzz61zeg012345"));
				phone.Tap("Найти");
				phone.Until("Volkswagen Polo седан 1.6 MPI МКПП");
			}
		}

		// Without a car in the garage the car's catalogues say so; an office with nothing of a category says it is empty.
		[Fact]
		public void CatalogsSayWhyTheyAreEmpty()
		{
			using (var phone = new Phone(phone: "+79997654321", data: Lighting))
			{
				phone.Tap("Запчасти для легковых");
				phone.Until("Просмотр каталога возможен только для автомобиля в гараже");
				phone.Do("back");
				OpenLamps(phone);
				phone.Until("К сожалению этот каталог пуст");
			}
		}

		// The substitutes catalogue in the old design: the catalogue tab, the car, the tree searched by a word, the group's parts, their prices.
		[Fact]
		public void OldDesignSubstitutesCatalogLeadsToPrices()
		{
			using (var phone = OldDesign("Каталог заменителей"))
			{
				phone.Type("Например: кондиционер", "колодк");
				phone.Until("LPLabel \"Тормозные колодки\"");
				phone.Tap("Тормозные колодки");
				phone.Until("LPLabel \"от 1990 руб.\"");
				phone.Tap("TRW");
				phone.Until("SearchResult");
				Assert.Contains("LPLabel \"TRW GDB1550\"", phone.Display);
			}
		}

		// The oils catalogue in the old design: the oil's volume is asked in an action sheet, then the chosen pack's prices.
		[Fact]
		public void OldDesignOilCatalogAsksForTheVolume()
		{
			using (var phone = OldDesign("Масла и жидкости"))
			{
				phone.Until("MOBIL ESP5W30");
				phone.Tap("MOBIL ESP5W30");
				phone.Until("Укажите необходимый объем");
				phone.Do("answer 1 л");
				phone.Until("SearchResult");
				Assert.Contains("LPLabel \"MOBIL 152565\"", phone.Display);
			}
		}

		// The old design, its "Каталоги" tab, the catalogue chosen for the car asked for.
		static Phone OldDesign(string catalog)
		{
			var phone = new Phone(properties: Phone.OldDesign);
			phone.Until("Каталоги");
			phone.Tap("catalog");
			phone.Tap(catalog);
			phone.Until("Volkswagen Polo седан 1.6 MPI МКПП 2014");
			phone.Tap("Volkswagen Polo седан 1.6 MPI МКПП 2014");
			phone.Tap(catalog);
			// The search page, pushed twice, must be on top before the caller goes on.
			phone.Until("(stack: Search > Search)");
			return phone;
		}

		// A category longer than a page of the universal catalogue (50): 56 lamps of four makers, sold in office 1 only;
		// the cheapest costs 99 руб.
		static void Lighting(JObject data)
		{
			((JArray)data["Sections"]).Add(JObject.Parse("{ 'SectionId': '6', 'Name': 'Освещение', 'Nodes': [ { 'GroupId': '61', 'Name': 'Лампы' } ] }"));
			int n = 0;
			foreach (string maker in new[] { "OSRAM", "PHILIPS", "NARVA", "HELLA" })
			{
				((JArray)data["Catalogs"]).Add(new JObject { ["Id"] = maker, ["Name"] = maker });
				foreach (string type in new[] { "H1", "H3", "H4", "H7", "H8", "H11", "HB3", "HB4", "W5W", "P21W", "PY21W", "P21/5W", "R5W", "C5W" })
				{
					n++;
					((JArray)data["Products"]).Add(new JObject
					{
						["ProductId"] = "L" + n, ["UCatGroupId"] = "61", ["CatalogId"] = maker, ["PartNumber"] = maker + "-" + type, ["Name"] = "Лампа " + maker + " " + type,
						["Description"] = "Автолампа " + type + ", 12 В", ["AbsoluteRating"] = n * 7 % 40, ["Params"] = new JArray(new JObject { ["Key"] = "Цоколь", ["Value"] = type })
					});
					((JArray)data["Offers"]).Add(new JObject { ["RowId"] = "L" + n, ["ProductId"] = "L" + n, ["OfficeId"] = "1", ["Type"] = 0, ["Price"] = 90 + n * 53 % 700 });
				}
			}
		}

		static void OpenLamps(Phone phone)
		{
			phone.Tap("ВСЕ КАТЕГОРИИ");
			phone.Tap("ОСВЕЩЕНИЕ");
			phone.Tap("Лампы");
			phone.Until("TornevioUcat");
		}

		// The lamps the catalogue shows, once it shows that many.
		static List<string> Lamps(Phone phone, int count)
		{
			List<string> lamps = null;
			// Polls up to 50 × 300 ms = 15 s; if the count is never reached, the last list read is
			// returned and the caller's assertion fails on it.
			for (int i = 0; i < 50 && (lamps = Regex.Matches(phone.Display, @"RLabel ""(Лампа [A-Z]+ [^""]*)""").Select(m => m.Groups[1].Value).ToList()).Count != count; i++)
				phone.Do("wait 300");
			return lamps;
		}
	}
}
