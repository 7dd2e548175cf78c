// Tests of the jobs of home, search and prices: the app started by the Launcher against a shop's
// server of its own, signed in as +7 999 123-45-67, driven through the screen as its user does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Xunit;

namespace Brinovo.Tests
{
	/// <summary>
	/// Each test starts its own app through Phone and disposes it at the end, so no test depends on
	/// the pages or choices another test left behind.
	/// </summary>
	public class SearchJobsTests
	{
		// Lets the app run until the text shows, then taps it.
		static string TapWhenShown(Phone phone, string text)
		{
			// Tap alone does not wait, so a text that only shows after a server answer must be
			// waited for first.
			phone.Until(text);
			return phone.Tap(text);
		}

		// The new design's search page, from the search icon of the home page's "ВСЕ КАТЕГОРИИ" row.
		static void OpenSearch(Phone phone)
		{
			// This waits for the home page. Callers that leave a price page must therefore go back
			// to the home page first (see the two "back" steps in the history test).
			phone.Until("ВСЕ КАТЕГОРИИ");
			phone.Tap("b_renlevex_search.png", true);
			phone.Until("Искали ранее");
		}

		// The prices of a part number, as TornevioSearch finds them ("Искать").
		static void Search(Phone phone, string partno)
		{
			OpenSearch(phone);
			phone.Type("Артикул товара ...", partno);
			phone.Tap("Искать");
		}

		// The display without the data the app keeps in its cells' ClassIds (JSON), as the user sees it.
		static string Seen(string display) => string.Join("\n", Array.FindAll(display.Split('\n'), l => !l.Contains("#{")));

		/// <summary>
		/// Checks that each text is shown, quoted as a whole label, after the one before it. Each
		/// pair is checked on its own from the first occurrence of the earlier text, so a text
		/// repeated further on does not move the next search.
		/// </summary>
		static void Before(string display, params string[] texts)
		{
			string seen = Seen(display);
			for (int i = 1; i < texts.Length; i++)
			{
				// Math.Max keeps the start index from going negative when the earlier text is
				// missing. That way the assertion below fails with the display instead of IndexOf
				// throwing.
				int a = seen.IndexOf("\"" + texts[i - 1] + "\""), b = seen.IndexOf("\"" + texts[i] + "\"", Math.Max(a, 0));
				Assert.True(a >= 0 && b > a, "\"" + texts[i - 1] + "\" is not shown before \"" + texts[i] + "\":\n" + seen);
			}
		}

		// The number of the slider of the range named by its caption (its track follows a finger: "drag N x1 x2").
		static int Slider(Phone phone, string caption)
		{
			// Scans down from the caption's line to the first bare "[N] LPLabel" line, which has
			// no text. If the caption is missing, FindIndex gives -1 and the loop never runs.
			string[] lines = phone.Display.Split('\n');
			for (int i = Array.FindIndex(lines, l => l.Contains("\"" + caption + "\"")); i >= 0 && i < lines.Length; i++)
			{
				Match m = Regex.Match(lines[i], @"^\s*\[(\d+)\] LPLabel$");
				if (m.Success) return int.Parse(m.Groups[1].Value);
			}
			Assert.Fail("no range \"" + caption + "\":\n" + phone.Display);
			// Assert.Fail always throws; this return only satisfies the compiler.
			return 0;
		}

		// The home page: the home page shows the server's banners, tiles and selections; a banner opens its catalogue, a selection's
		// product its popup and, from there, its prices.
		[Fact]
		public void HomeShowsTheServersBannersTilesAndSelectionsAndOpensThem()
		{
			using (var phone = new Phone())
			{
				phone.Until("ЗАПЧАСТИ ДЛЯ ТО");
				Assert.Contains("\"Поможем подобрать артикул по вашему запросу\"", phone.Display);
				phone.Tap(phone.Server + "/img/banner_oil.png", true);
				Assert.StartsWith("TornevioCatalog", phone.Until("Моторные масла"));

				phone.Do("back");
				phone.ScrollTo("KNECHT OC90");
				phone.Tap("KNECHT OC90");
				TapWhenShown(phone, "Перейти к товару");
				Assert.StartsWith("TornevioPrice", phone.Until("450 руб."));
			}
		}

		// The home page: "ВСЕ КАТЕГОРИИ" opens the server's category tree; a section unfolds its groups, a group opens its goods.
		[Fact]
		public void AllCategoriesOpenTheTreeOfSectionsDownToAGroup()
		{
			using (var phone = new Phone())
			{
				TapWhenShown(phone, "ВСЕ КАТЕГОРИИ");
				phone.Until("ТОРМОЗНАЯ СИСТЕМА");
				Assert.DoesNotContain("\"Тормозные колодки\"", Seen(phone.Display));
				phone.Tap("ТОРМОЗНАЯ СИСТЕМА");
				phone.Tap("Тормозные колодки");
				Assert.StartsWith("TornevioUcat", phone.Until("TRW"));
			}
		}

		// The search by part number: a part number's prices, found from the search page; the search is then in the history ("Искали ранее"),
		// which typing filters.
		[Fact]
		public void PartNumberSearchShowsItsPricesAndStaysInTheHistory()
		{
			using (var phone = new Phone())
			{
				Search(phone, "GDB1550");
				Assert.StartsWith("TornevioPrice", phone.Until("TRW GDB1550"));
				Assert.Contains("\"2300 руб.\"", phone.Display);

				// The first "back" leaves the price page and the second leaves the search page.
				// OpenSearch waits for the home page's row.
				phone.Do("back");
				phone.Do("back");
				OpenSearch(phone);
				phone.Until("GDB1550");
				// A history entry is dated with the month and year of the day it was searched, for
				// example "05.2024".
				Assert.Contains("\"" + DateTime.Today.ToString("MM.yyyy") + "\"", phone.Display);
				// Lower-case "gdb" must still keep the GDB1550 entry.
				phone.Type("Артикул товара ...", "gdb");
				Assert.Contains("RLabel \"G\"", phone.Display);
				phone.Do("tap " + phone.NumberOf("GDB1550", true));
				Assert.StartsWith("TornevioPrice", phone.Until("TRW GDB1550"));
			}
		}

		// The search by part number: fewer than three characters are refused before the server is asked; a number nobody makes finds nothing.
		[Fact]
		public void ShortOrUnknownPartNumbersFindNothing()
		{
			using (var phone = new Phone())
			{
				Search(phone, "OC");
				Assert.Contains("\"Необходимо указать название или артикул запчасти\"", phone.Display);
				// The short number is refused on the search page itself: no other page is opened.
				Assert.StartsWith("TornevioSearch", phone.Display);

				phone.Tap("ОК");
				// The field is found by what it now shows, "OC", not by its placeholder.
				phone.Type("OC", "ZZ999");
				phone.Tap("Искать");
				Assert.StartsWith("TornevioPrice", phone.Until("Этого товара в продаже сейчас нет"));
			}
		}

		// The maker's choice: OC90 is made by two makers: the user picks one ("Уточните Ваш выбор"), and its prices come first.
		[Fact]
		public void AnAmbiguousPartNumberAsksWhichMakersPartIsMeant()
		{
			using (var phone = new Phone())
			{
				Search(phone, "OC90");
				phone.Until("Уточните Ваш выбор");
				// Both makers are listed before the button, KNECHT first.
				Before(phone.Display, "KNECHT OC90", "MAHLE OC90", "Выбрать");
				phone.Tap("MAHLE OC90");
				phone.Tap("Выбрать");
				// The chosen maker moves to the requested part and the other maker goes under
				// "Аналоги".
				Before(phone.Until("Аналоги"), "Запрошенный артикул", "MAHLE OC90", "Аналоги", "KNECHT OC90");
			}
		}

		// The prices and analogues: a part's prices with their delivery terms, the analogues under them, and the shops' offers; a price line
		// explains its colour.
		[Fact]
		public void PricesShowDeliveryTermsAnaloguesAndOtherShops()
		{
			using (var phone = new Phone())
			{
				Search(phone, "OC90");
				// Nothing is picked, so "Выбрать" takes the first maker listed, KNECHT.
				TapWhenShown(phone, "Выбрать");
				// The order-in term is today plus 3 days. The 410 offer comes before the 450
				// in-stock one, so prices ascend by default.
				Before(phone.Until("Аналоги"), "Запрошенный артикул", "KNECHT OC90", "Под заказ, " + DateTime.Today.AddDays(3).ToString("dd.MM.yyyy"),
					"410 руб.", "В наличии, сегодня", "450 руб.", "В других магазинах", "от 350 руб.", "Аналоги", "MAHLE OC90", "480 руб.");
				phone.Tap("Под заказ, " + DateTime.Today.AddDays(3).ToString("dd.MM.yyyy"));
				Before(phone.Until("Подсказка"), "Подсказка", "Выгодная цена со склада поставщика", "Обычное предложение");
			}
		}

		// The prices and analogues: the prices follow the sort chosen ("Сортировка"), which is kept for the next search; "Фильтры" keeps the
		// chosen makers only.
		[Fact]
		public void PricesFollowTheChosenSortAndTheMakersFilter()
		{
			using (var phone = new Phone())
			{
				Search(phone, "OC90");
				TapWhenShown(phone, "Выбрать");
				Before(phone.Until("Аналоги"), "410 руб.", "450 руб.", "MAHLE OC90", "MANN-FILTER W712/73", "VAG 03C115561H");
				phone.Tap("Сортировка");
				phone.Tap("По цене, по убыванию");
				phone.Tap("Сортировать");
				// The descending sort reverses the requested part's prices and the analogues
				// alike.
				Before(phone.Display, "450 руб.", "410 руб.", "от 350 руб.", "VAG 03C115561H", "MANN-FILTER W712/73", "MAHLE OC90");

				phone.Tap("Фильтры");
				// The control numbered just after the "Производитель" caption.
				phone.Do("tap " + (phone.NumberOf("Производитель") + 1));
				phone.Tap("KNECHT");
				phone.Tap("MAHLE");
				// The makers' popup is closed before "Фильтровать" can be tapped.
				phone.Tap("b_renlevex_popup_close.png", true);
				phone.Tap("Фильтровать");
				Assert.DoesNotContain("\"KNECHT OC90\"", phone.Display);
				Assert.DoesNotContain("\"MAHLE OC90\"", phone.Display);
				Before(phone.Display, "VAG 03C115561H", "MANN-FILTER W712/73");

				phone.Do("back");
				phone.Type("OC90", "GDB1550");
				phone.Tap("Искать");
				// The GDB1550 prices come in descending order (2300 before 1990). With the default
				// sort, as on the old design's page, 1990 comes first, so this shows the chosen
				// sort was kept.
				Before(phone.Until("TRW GDB1550"), "2300 руб.", "1990 руб.");
			}
		}

		// The prices and analogues: the ranges of "Фильтры": a price from the top of the range leaves only the dearest offer; a delivery term
		// of none then leaves nothing, and the page says so.
		[Fact]
		public void PriceAndDeliveryRangesLeaveOnlyTheOffersInsideThem()
		{
			using (var phone = new Phone())
			{
				Search(phone, "OC90");
				TapWhenShown(phone, "Выбрать");
				phone.Until("Аналоги");
				phone.Tap("Фильтры");
				// "drag N x1 x2" moves the lower price handle from 30 to 400, near the top of the
				// range.
				phone.Do("drag " + Slider(phone, "цена от") + " 30 400");
				phone.Tap("Фильтровать");
				string seen = Seen(phone.Display);
				Assert.Contains("\"VAG 03C115561H\"", seen);
				// This one check covers both KNECHT OC90 and MAHLE OC90.
				Assert.DoesNotContain("OC90\"", seen);
				Assert.DoesNotContain("\"MANN-FILTER W712/73\"", seen);

				phone.Tap("Фильтры");
				// The delivery handle is dragged from 320 down to 0.
				phone.Do("drag " + Slider(phone, "доставка от") + " 320 0");
				phone.Tap("Фильтровать");
				phone.Until("Ни один товар не прошел через установленный вами фильтр");
			}
		}

		// The offers of other shops for KNECHT OC90: the basket button of its "В других магазинах" row.
		static void OtherShops(Phone phone)
		{
			Search(phone, "OC90");
			TapWhenShown(phone, "Выбрать");
			phone.Until("от 350 руб.");
			// The basket button is the element numbered right after the "от 350 руб." label.
			phone.Do("tap " + (phone.NumberOf("от 350 руб.") + 1));
			phone.Until("В ДРУГИХ ОФИСАХ");
		}

		// Other shops' offers: the offers of other shops list their points; a point of the shop's own network sells through the basket.
		[Fact]
		public void OtherShopsOffersListThePointsAndTheShopsOwnPointSellsThroughTheBasket()
		{
			using (var phone = new Phone())
			{
				OtherShops(phone);
				// The same points and prices as the old design's list: 520, 460 and 350 руб.
				Before(phone.Display, "Автомагазин «Колесо»", "520 руб.", "Автодеталь, Невский проспект", "460 руб.", "Частное лицо", "350 руб.");
				phone.Tap("Автодеталь, Невский проспект");
				phone.Until("Пн-Вс 9:00-21:00");
				phone.Tap("В корзину");
				phone.Tap("basket");
				Before(phone.Until("KNECHT OC90"), "Заказ обрабатывает Санкт-Петербург, Невский проспект", "KNECHT OC90");
			}
		}

		// Other shops' offers: a private person's offer shows how to reach them; a cheaper shop's offer opens that shop's site.
		[Fact]
		public void APrivateOfferShowsItsContactsAndACheaperShopOpensItsSite()
		{
			using (var phone = new Phone())
			{
				OtherShops(phone);
				phone.Tap("Частное лицо");
				phone.Until("Телефон: +7 (916) 555-12-34");
				phone.Tap("b_renlevex_popup_close.png", true);
				phone.Tap("Автомагазин «Колесо»");
				// The shop's site is not shown in the app; its address is only checked in the log.
				phone.LogShows("https://koleso.example/catalog/oc90");
			}
		}

		// The product card: the product card of a part on its price page: name, parameters ("Доп. информация"), the prices to
		// choose from and the way to the other offices' offers.
		[Fact]
		public void ProductCardShowsTheProductItsParametersAndItsPrices()
		{
			using (var phone = new Phone())
			{
				Search(phone, "OC90");
				TapWhenShown(phone, "Выбрать");
				phone.Until("Аналоги");
				phone.Tap("KNECHT OC90");
				Before(phone.Until("Фильтр масляный KNECHT OC90"), "Фильтр масляный KNECHT OC90",
					"Доп. информация", "410 руб.", "450 руб.", "В других офисах", "В корзину");
				phone.Tap("Доп. информация");
				Before(phone.Until("Дополнительная информация"), "Высота, мм", "80", "Диаметр, мм", "76");
			}
		}

		// The fit check against the car's VIN: whether an original part fits the car: the car is chosen from the garage and its VIN is looked up in the
		// original catalogue (Laximo), which answers whether the part applies to that vehicle.
		[Fact]
		public void CheckingAnOriginalPartAgainstTheCarsVinAsksTheOriginalCatalogue()
		{
			using (var phone = new Phone())
			{
				Search(phone, "03C115561H");
				TapWhenShown(phone, "VAG 03C115561H");
				TapWhenShown(phone, "Подходит ли к VIN?");
				phone.Until("Выбор автомобиля");
				phone.Tap("XW8ZZZ61ZEG012345");
				phone.Until("Данный артикул ПОДХОДИТ к указанному автомобилю");
			}
		}


		// The home page, old design: the home is the search hub (Search(18)) or, in the list scheme (menutype 1-3), the list of
		// sections after the version's news (StartPage1); a section opens its page.
		[Fact]
		public void OldDesignHomeIsTheSearchHubOrTheListOfSectionsByTheUsersScheme()
		{
			// Two apps are started one after the other, one for each scheme.
			using (var phone = new Phone(properties: Phone.OldDesign))
			{
				Before(phone.Until("Блокнот"), "Помочь подобрать артикул", "Узнать цену артикула", "Блокнот", "Каталоги", "Профиль");
				phone.Tap("Узнать цену артикула");
				Assert.StartsWith("Search (stack: Search > Search)", phone.Until("Поиск артикула"));
			}
			using (var phone = new Phone(properties: ListScheme))
			{
				// In the list scheme the version's news comes first and must be left before the
				// sections show.
				TapWhenShown(phone, "Войти в программу");
				Before(phone.Until("Каталог оригинальных запчастей"), "Узнать цену артикула", "Запчасти для ТО", "Личный кабинет", "Мои заказы", "Баланс");
				phone.Tap("Баланс");
				Assert.StartsWith("Balance", phone.Until("К оплате"));
			}
		}

		// The old design's list of sections (StartPage1) after the version's news.
		static readonly Dictionary<string, object> ListScheme = new Dictionary<string, object>(Phone.OldDesign)
			{ { "menutype", "3" }, { "newmenuscheme", true }, { "forcescheme", "LIGHT" }, { "startcircle", true } };

		// The top menu of a section's page, old design: its caption opens the home and each section once; an item opens its
		// section (the car's original catalogue, whose unit lists its parts by name).
		[Fact]
		public void OldDesignTopMenuOpensEverySectionOnce()
		{
			// The copy leaves the shared ListScheme unchanged for the other test that uses it.
			using (var phone = new Phone(properties: new Dictionary<string, object>(ListScheme) { { "CarId", "700" } }))
			{
				TapWhenShown(phone, "Войти в программу");
				TapWhenShown(phone, "Баланс");
				phone.Until("К оплате");
				phone.Tap("Button"); // the caption
				// The menu items are the labels with the ids "start" or "sectN".
				List<string> items = Regex.Matches(phone.Display, @"LPLabel #(?:start|sect\d+) ""([^""]+)""").Select(m => m.Groups[1].Value).ToList();
				// Each section must appear once: the list must equal itself without duplicates.
				Assert.Equal(items.Distinct(), items);
				Assert.Equal(13, items.Count);
				phone.Tap("каталог оригинальных запчастей");
				TapWhenShown(phone, "Двигатель");
				phone.Tap("Система смазки");
				TapWhenShown(phone, "Масляный фильтр, сливная пробка");
				phone.Until("labelpoint1|1");
				phone.Tap("b_cap_list.png");
				phone.Until("Артикул: 03C115561H");
				Before(phone.Display, "Фильтр масляный", "Артикул: 03C115561H", "Пробка сливная");
			}
		}

		// Command words of the search line, old design: a command word typed in the search line opens its section ("Enter" takes the first suggestion).
		[Fact]
		public void OldDesignCommandWordOpensItsSection()
		{
			using (var phone = new Phone(properties: Phone.OldDesign))
			{
				phone.Until("Блокнот");
				// No tap follows: typing the command word alone opens the section.
				phone.Type("Артикул, название запчасти и т.д.", "баланс");
				Assert.StartsWith("Balance", phone.Until("К оплате"));
			}
		}

		// Command words, the maker's choice and the prices, old design: a text that is not Russian is a part number: its makers to choose from, then the
		// maker's offers named by what each is best at, the other offices' offer and the analogues.
		[Fact]
		public void OldDesignPartNumberInTheSearchLineFindsTheMakersAndTheirOffers()
		{
			using (var phone = new Phone(properties: Phone.OldDesign))
			{
				phone.Until("Блокнот");
				phone.Type("Артикул, название запчасти и т.д.", "OC90");
				Before(phone.Until("Уточните Ваш выбор"), "Уточните Ваш выбор", "KNECHT OC90", "MAHLE OC90");
				phone.Tap("KNECHT OC90");
				Before(phone.Until("Аналоги"), "410 руб.", "Минимальная цена", "450 руб.", "Минимальное время доставки", "от 350 руб.", "В других офисах",
					"Аналоги", "MAHLE OC90");
				// The analogues heading is shown only once.
				Assert.Single(Regex.Matches(Seen(phone.Display), "\"Аналоги\""));
			}
		}

		// Other shops' offers, old design: the other offices' offers ("В других офисах") on the map and in a list; a point of the shop's own
		// network sells through the basket.
		[Fact]
		public void OldDesignOtherOfficesOffersListThePointsAndTheShopsOwnPointSellsThroughTheBasket()
		{
			using (var phone = new Phone(properties: Phone.OldDesign))
			{
				phone.Until("Блокнот");
				phone.Type("Артикул, название запчасти и т.д.", "OC90");
				TapWhenShown(phone, "KNECHT OC90");
				phone.Until("В других офисах");
				phone.Tap("home.png", true);
				Assert.StartsWith("Map (modal)", phone.Until("В других офисах"));
				// This switches the other offices' offers from the map to the list.
				phone.Do("tap right");
				Before(phone.Until("Частное лицо"), "Автомагазин «Колесо»", "520 руб.", "Автодеталь, Невский проспект", "460 руб.", "Частное лицо", "350 руб.");
				Assert.Contains("Image " + phone.Server + "/img/koleso.png", phone.Display);
				phone.Tap("Автодеталь, Невский проспект");
				TapWhenShown(phone, "В корзину");
				using (var http = new HttpClient())
				{
					// The basket is read straight from the server as the signed-in user, not from
					// the screen.
					http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Phone.Token(phone.Server, Phone.User));
					string basket = http.GetStringAsync(phone.Server + "/Mobile/v232/Basket").Result;
					// The order must be for office 2 and product 101 at 460 руб., the Невский
					// point's price in the list above.
					Assert.Matches("^\\{\"Items\":\\[\\{\"Office\":\\{\"Id\":\"2\".*\"PartNumber\":\"OC90\",\"ProductId\":\"101\".*\"Total\":\"460 руб.\"", basket);
				}
			}
		}

		// The product card, old design: a part's page (Partno) unfolds its prices, parameters, applicability and maker.
		[Fact]
		public void OldDesignPartPageShowsPricesParametersApplicabilityAndMaker()
		{
			using (var phone = new Phone(properties: Phone.OldDesign))
			{
				phone.Until("Блокнот");
				phone.Type("Артикул, название запчасти и т.д.", "GDB1550");
				TapWhenShown(phone, "TRW GDB1550");
				Before(phone.Until("О производителе"), "Колодки тормозные TRW GDB1550", "Цены", "1990 руб.", "2300 руб.", "Параметры", "Применимость");
				phone.Tap("Параметры");
				phone.Tap("Применимость");
				phone.Tap("О производителе");
				Before(phone.Until("Склад офиса: товар в наличии"), "Параметры", "Ось", "Передняя", "Применимость", "Volkswagen", "О производителе");
			}
		}

		// The barcode search, old design: the search line switches to barcodes ("Штрихкод"); the scanner shows its overlay and, with no
		// camera, comes back with nothing; a barcode typed in finds its part; an empty one is refused.
		[Fact]
		public void OldDesignBarcodeSearchScansOrTakesTheTypedBarcode()
		{
			using (var phone = new Phone(properties: Phone.OldDesign))
			{
				TapWhenShown(phone, "Узнать цену артикула");
				phone.Until("Поиск артикула");
				phone.Do("tap leftbutton");
				Assert.Contains("placeholder \"Штрихкод\"", phone.Display);
				// Searching with an empty barcode raises the alert at once. The next step answers
				// it, since it would otherwise block the page.
				Assert.Contains("[alert] Ошибка\n  Вы не указали штрихкод", phone.Do("tap searchbutton"));
				phone.Do("answer OK");

				Assert.StartsWith("ZXingScannerPage (modal)", phone.Do("tap rightbutton"));
				// With no camera, cancelling the scanner returns to the search page with nothing.
				phone.Tap("ОТМЕНИТЬ");
				Assert.StartsWith("Search (stack: Search > Search)", phone.Display);
				phone.Type("Штрихкод", "4009026013520");
				phone.Do("tap searchbutton");
				Before(phone.Until("KNECHT OC90"), "4009026013520", "KNECHT OC90", "410 руб.");
			}
		}
	}
}
