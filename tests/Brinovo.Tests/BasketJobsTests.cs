// Tests of the basket and checkout jobs (adding to the basket, the basket, the checkout, the delivery addresses, the
// coupons): the app started by the Launcher, driven through the screen against a server of its own, and the rules these
// jobs rest on (the totals, the checks before ordering).
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Brinovo.Tests
{
	public class BasketJobsTests
	{
		// Offers of office 1 (stubs/Server/data.json): NGK BKR6E at 320 руб., sold by 4; KNECHT OC90 at 450 руб.
		const string Bkr6e = "5011", Oc90 = "5001";

		// Adding to the basket: the basket icon of a price adds one pack and a second tap takes it out; the product card adds its count.
		[Fact]
		public void AddToBasket_FromThePricesAndTheProductCard_ByPacks()
		{
			using (var phone = new Phone())
			{
				phone.Until("b_renlevex_search.png");
				phone.Tap("b_renlevex_search.png", true);
				phone.Until("Артикул товара ...");
				phone.Type("Артикул товара ...", "BKR6E");
				phone.Tap("Искать");
				phone.Until("b_renlevex_basket_gray.png");
				phone.Tap("b_renlevex_basket_gray.png", true);
				phone.Until("b_renlevex_basket_blue.png");
				phone.Tap("b_renlevex_basket_blue.png", true);
				phone.Until("b_renlevex_basket_gray.png");
				phone.Tap("b_renlevex_basket_gray.png", true);
				phone.Until("b_renlevex_basket_blue.png");
				phone.Tap("NGK BKR6E");
				phone.Until("В корзину");
				phone.Tap("В корзину", true);
				phone.Tap("basket");
				phone.Until("Сумма заказа");
				// Eight is two packs of 4: the first pack was taken out again, then the card added
				// another. 2 560 руб. = 8 × 320.
				Assert.Contains("#VALUE \"8\"", phone.Display);
				Assert.Contains("\"2 560 руб.\"", phone.Display);
			}
		}

		// The basket: the count goes by packs, an unchecked line leaves the total, and "К заказу" takes only the checked lines.
		[Fact]
		public void ReviewTheBasket_CountsAndChecks_ThenOrderTheCheckedLines()
		{
			using (var phone = new Phone())
			{
				Basket(phone, Bkr6e, Oc90);
				phone.Tap("basket");
				// Count 1 posted by Basket is one pack: 4 × 320 + 450 = 1 730 руб.
				phone.Until("\"1 730 руб.\"");
				phone.Tap("PLUS");
				// PLUS adds a whole pack of 4: 8 × 320 + 450 = 3 010 руб.
				phone.Until("\"3 010 руб.\"");
				Assert.Contains("#VALUE \"8\"", phone.Display);
				// the count between its buttons only shows it
				Assert.Contains("#VALUE \"8\"", phone.Tap("VALUE"));
				// Unchecking OC90 takes its 450 руб. out of the total: 3 010 − 450 = 2 560.
				phone.Do("tap " + phone.NumberAfter("\"KNECHT OC90\"", "b_renlevex_check_on.png", true));
				phone.Until("\"2 560 руб.\"");
				phone.Tap("К заказу", true);
				phone.Until("Оформить заказ");
				Assert.Contains("NGK BKR6E", phone.Display);
				Assert.DoesNotContain("KNECHT OC90", phone.Display);
			}
		}

		// A line whose price has changed is left out of the total and of the order until its price is updated.
		[Fact]
		public void ReviewTheBasket_AStalePrice_CountsOnlyOnceUpdated()
		{
			// This user's basket on the server already holds a line whose price has changed.
			using (var phone = new Phone(phone: "+79997654321"))
			{
				phone.Tap("basket");
				phone.Until("Цена на товар изменилась");
				Assert.Contains("\"2290 руб.\"", phone.Display);
				// While the price is stale, the total stays at zero.
				Assert.Contains("\" 0 \"", phone.Display);
				phone.Tap("Обновить цену", true);
				phone.Until("\"2 350 руб.\"");
				Assert.DoesNotContain("Цена на товар изменилась", phone.Display);
			}
		}

		// Deleting several lines asks first; one "Да" takes them all out.
		[Fact]
		public void ReviewTheBasket_DeletingSeveralLines_AsksFirst()
		{
			using (var phone = new Phone())
			{
				Basket(phone, Bkr6e, Oc90);
				phone.Tap("basket");
				phone.Until("\"1 730 руб.\"");
				phone.Tap("b_renlevex_delete.png", true);
				phone.Until("Вы действительно хотите удалить выделенные позиции?");
				phone.Tap("Да");
				phone.Until("Ваша корзина пуста");
			}
		}

		// The checkout: a car to check the order for, bonuses, a comment and a pickup point; the order is placed and the orders page
		// opens, the paid delivery in the order's sum.
		[Fact]
		public void PlaceAnOrder_WithACarBonusesAndAComment()
		{
			using (var phone = new Phone())
			{
				Basket(phone, Bkr6e);
				OpenCheckout(phone);
				phone.Tap("Не выбрано");
				phone.Until("Выбор автомобиля");
				phone.Tap("Volkswagen Polo седан 1.6 MPI МКПП 2014");
				// Gives the screen time to take the chosen car before the next tap.
				phone.Do("wait 300");
				phone.Tap("Использовать бонусы", true);
				// One pack of BKR6E is 4 × 320 = 1 280 руб.; 256 is the most bonuses this basket
				// allows.
				phone.Until("максимум 256");
				phone.Tap("Применить", true);
				// 1 280 − 256 bonuses = 1 024 руб.
				phone.Until("\"1 024 руб.\"");
				phone.Tap("Добавить комментарий к заказу", true);
				phone.Until("Укажите комментарий к заказу");
				phone.Do("type " + phone.NumberAfter("\"Укажите комментарий к заказу\"", "REntry", true) + " Позвоните заранее");
				phone.Tap("Сохранить", true);
				phone.Until("\"Позвоните заранее\"");
				Delivery(phone, "Пункт выдачи заказов");
				phone.Tap("Не выбран");
				phone.Until("ПВЗ Boxberry");
				phone.Tap("ПВЗ Boxberry");
				// The pickup point adds 200 руб. of paid delivery: 1 024 + 200 = 1 224.
				phone.Until("\"1 224 руб.\"");
				phone.Tap("Оформить заказ", true);
				phone.Until("успешно создан");
				Assert.Matches("Заказ \\d+ успешно создан\\. Заказ необходимо оплатить до \\d\\d\\.\\d\\d\\.\\d{4}", phone.Display);
				phone.Tap("OK");
				phone.Until("TornevioOrder (stack: TornevioOrder)");
				phone.Until("NGK BKR6E");
				// The orders page must show the same sum, delivery included.
				Assert.Contains("\" 1 224,00 руб.\"", phone.Until("Сумма заказа"));
			}
		}

		// The checks before ordering: a courier delivery without an address is not sent; a new address needs its street.
		[Fact]
		public void PlaceAnOrder_Checks_APlaceToReceiveItAndTheStreet()
		{
			// The map opens at this point; the address saved from it is on ул. Вавилова.
			using (var phone = new Phone(location: "55.7065,37.5932"))
			{
				Basket(phone, Bkr6e);
				OpenCheckout(phone);
				Delivery(phone, "Курьерская доставка");
				phone.Tap("Выбрать", true);
				phone.Until("Адрес не указан");
				phone.Tap("Оформить заказ", true);
				// With courier delivery and no address chosen, the order is refused before it is
				// sent.
				phone.Until("Необходимо указать место получения заказа.");
				phone.Tap("OK");
				Delivery(phone, "Курьерская доставка");
				phone.Tap("Добавить новый адрес", true);
				phone.Until("ExPopup_back_mapCard");
				phone.Tap("Map", true);
				phone.Until("Сохранить адрес");
				// Empties the street field, so saving must be refused.
				phone.Type("ул. Вавилова", "");
				phone.Tap("Сохранить адрес", true);
				phone.Until("Улица не указана");
			}
		}

		// The delivery addresses: a new address from the map (its price from the delivery zone), then a pickup point in its place, then the
		// address deleted.
		[Fact]
		public void DeliveryPlaces_ANewAddressFromTheMap_APickupPoint_Delete()
		{
			using (var phone = new Phone(location: "55.7065,37.5932"))
			{
				Basket(phone, Bkr6e);
				OpenCheckout(phone);
				Delivery(phone, "Курьерская доставка");
				phone.Tap("Добавить новый адрес", true);
				phone.Until("ExPopup_back_mapCard");
				phone.Tap("Map", true);
				phone.Until("Сохранить адрес");
				// The delivery zone of this point prices courier delivery at 350 руб.
				Assert.Contains("\"350\"", phone.Display);
				phone.Do("type " + phone.NumberAfter("\"кв\"", "REntry", true) + " 15");
				phone.Tap("Сохранить адрес", true);
				phone.Until("101000, Москва, ул. Вавилова, д. 3, кв. 15");
				phone.Tap("Выбрать", true);
				// 1 280 + 350 руб. courier delivery = 1 630.
				phone.Until("\"1 630 руб.\"");
				Delivery(phone, "Пункт выдачи заказов");
				phone.Tap("Не выбран");
				phone.Until("ПВЗ Boxberry");
				phone.Tap("ПВЗ Boxberry");
				// The pickup point replaces the courier price: 1 280 + 200 = 1 480.
				phone.Until("\"1 480 руб.\"");
				Delivery(phone, "Курьерская доставка");
				phone.Tap("101000, Москва, ул. Вавилова, д. 3, кв. 15");
				phone.Until("Удалить адрес");
				phone.Tap("Удалить адрес", true);
				// Deletion is asynchronous: polls up to 30 × 300 ms = 9 s for the address to leave
				// the list.
				for (int i = 0; i < 30 && phone.Display.Contains("кв. 15"); i++) phone.Do("wait 300");
				Assert.DoesNotContain("кв. 15", phone.Display);
			}
		}

		// The coupons: the coupon SALE10 added in checkout and applied: its discount comes off the order.
		[Fact]
		public void Coupons_AddSale10AndApplyIt()
		{
			using (var phone = new Phone())
			{
				Basket(phone, Bkr6e);
				OpenCheckout(phone);
				AddCoupon(phone, "SALE10");
				phone.Until("Купон на 10%");
				Assert.Contains("\"Скидка постоянного покупателя\"", phone.Display);
				phone.Tap("Купон на 10%");
				phone.Tap("Сохранить", true);
				// 10 % of 1 280 = 128 руб.
				phone.Until("\"- 128 руб.\"");
				// 1 280 − 128 = 1 152 руб.
				Assert.Contains("\"1 152 руб.\"", phone.Display);
			}
		}

		// Lines the user put in the basket before, at the offers' ids.
		static void Basket(Phone phone, params string[] offers)
		{
			using (var http = new HttpClient())
			{
				// The same user's token as the app's, so the lines land in the basket the phone
				// shows.
				http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Phone.Token(phone.Server, Phone.User));
				foreach (string offer in offers)
					http.PostAsync(phone.Server + "/Mobile/v232/Basket/AddPrice", new StringContent("{\"BasketProductId\":\"" + offer + "\",\"Count\":1}", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
			}
		}

		static void OpenCheckout(Phone phone)
		{
			phone.Tap("basket");
			phone.Until("К заказу");
			phone.Tap("К заказу", true);
			phone.Until("Оформить заказ");
		}

		// The delivery variants of the checkout, with the kind chosen.
		static void Delivery(Phone phone, string kind)
		{
			// Once a variant is chosen the button's caption changes, so either caption is tapped.
			phone.Tap(phone.Display.Contains("\"Выбрать другой вариант доставки\"") ? "Выбрать другой вариант доставки" : "Выбрать вариант доставки", true);
			phone.Until("Варианты доставки");
			phone.Tap(kind);
			phone.Do("wait 300");
		}

		static void AddCoupon(Phone phone, string code)
		{
			// The coupon popup may already be open from an earlier coupon; only then is its
			// opening tap skipped.
			if (!phone.Display.Contains("#ExPopup_back_CuponCard"))
			{
				phone.Tap("Применить скидочный купон", true);
				phone.Until("Добавить купон");
			}
			phone.Tap("Добавить купон", true);
			phone.Until("новый промокод");
			phone.Type("новый промокод", code);
			phone.Tap("Добавить", true);
		}
	}
}
