// Jobs of orders and money (the order list, an order line, payment, the balance, refund, linked cards), each through
// the app as its user has it: the Launcher's phone against a server of its own. ivanov (+7 999 123-45-67) has an
// active order 9600 waiting for his confirmation and a debt of 1990 roubles, a delivered order 9500, 300 bonuses and a
// linked card; petrov (+7 999 765-43-21) has an accepted order 9650 and an overpayment of 500 roubles.
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Brinovo.Tests
{
	/// <summary>
	/// Each test builds its own Phone, and with it a server of its own, so a payment, refund or
	/// card removal in one test never shows in another; the tests assert on the text of the display
	/// the Launcher prints.
	/// </summary>
	public class OrdersJobsTests
	{
		/// <summary>
		/// The second user's number, in the same form as Phone.User; OnOrders and OnBalance sign in
		/// as it when given.
		/// </summary>
		const string Petrov = "+79997654321";

		/// <summary>
		/// Starts a signed-in phone and leaves it on the order list. It waits for the home page
		/// before the tab tap so the tap lands on a drawn screen, then for "Сумма заказа" so the
		/// list has loaded. The caller owns the Phone and must dispose it.
		/// </summary>
		static Phone OnOrders(string user = Phone.User)
		{
			var phone = new Phone(phone: user);
			phone.Until("Главная");
			// The word goes straight to the screen as typed, without a number looked up through
			// NumberOf.
			phone.Do("tap order");
			phone.Until("Сумма заказа");
			return phone;
		}

		/// <summary>
		/// Like OnOrders, but through the profile tab to the balance page; waiting for "Привязанные
		/// карты" means the page is drawn before the test reads it.
		/// </summary>
		static Phone OnBalance(string user = Phone.User)
		{
			var phone = new Phone(phone: user);
			phone.Until("Главная");
			phone.Do("tap profil");
			phone.Tap("Офис и баланс");
			phone.Until("Привязанные карты");
			return phone;
		}

		// The lines shown (the order number, the caption of each line), the popups and filters left aside.
		static string Lines(Phone phone) => string.Join(" ", phone.Display.Split('\n')
			.Where(l => l.Contains("LPLabel \"") && (l.Contains("<b>Заказ </b>") || l.Contains("\"TRW ") || l.Contains("\"KNECHT ") || l.Contains("\"NGK ")))
			.Select(l => l.Contains("<b>Заказ </b>") ? l.Split(new[] { "<b>" }, System.StringSplitOptions.None)[2].Substring(0, 4) : l.Trim().Substring(9).TrimEnd('"')));

		[Fact]
		public void OrdersListActiveThenHistoryAndFilterByOfficeAndStatus()
		{
			using (var phone = OnOrders())
			{
				// The delivered order comes after the active one, so waiting for its line makes
				// both parts present before the order of lines is compared.
				phone.Until("KNECHT OC90");
				// Lines turns a header line into the four characters after its second "<b>" (the
				// order number) and a part line into its caption without the leading `LPLabel "`
				// (9 characters) and the closing quote, giving this string.
				Assert.Equal("9600 TRW GDB1550 9500 KNECHT OC90 NGK BKR6E", Lines(phone));
				Assert.Contains("\"В работе\"", phone.Display);
				Assert.Contains("\"Выдан\"", phone.Display);

				// The field beside a caption opens its choice; the mark beside a status checks it.
				phone.Tap("Фильтры");
				phone.Do("tap " + (phone.NumberOf("Офис") + 1));
				phone.Until("Москва, Ленинский проспект");
				phone.Tap("Москва, Ленинский проспект");
				// "." does not match a newline, so the chosen office must sit on the line right
				// after its caption.
				Assert.Matches("RLabel \"Офис\"\n.*RLabel \"Москва, Ленинский проспект\"", phone.Display);
				phone.Do("tap " + (phone.NumberOf("Статус") + 1));
				phone.Until("Отметьте интересующие вас статусы");
				phone.Do("tap " + (phone.NumberOf("Выдан") + 1));
				phone.Tap("Выбрать");
				phone.Tap("Фильтровать");
				// The filtered list brings no new text to wait for, since its lines are already on
				// the display, so a fixed wait stands in for Until.
				phone.Do("wait 500");
				// Only the delivered order is left once the status filter is applied.
				Assert.Equal("9500 KNECHT OC90 NGK BKR6E", Lines(phone));
			}
		}

		[Fact]
		public void OrderFilterByNumberAndNothingFound()
		{
			using (var phone = OnOrders())
			{
				phone.Tap("Фильтры");
				phone.Type("Номер заказа", "9600");
				phone.Tap("Фильтровать");
				phone.Do("wait 500");
				Assert.Equal("9600 TRW GDB1550", Lines(phone));

				phone.Tap("Фильтры");
				phone.Type("Фирма\\Артикул\\Наименование", "свеча");
				phone.Tap("Фильтровать");
				phone.Until("Список заказов пуст. Возможно стоит перенастроить фильтры.");
				// Lines joins nothing into an empty string when no order line is drawn.
				Assert.Equal("", Lines(phone));
			}
		}

		[Fact]
		public void ConfirmChangesOfAnOrderLine()
		{
			using (var phone = OnOrders())
			{
				phone.Tap("TRW GDB1550");
				phone.Tap("Подтверждение");
				// The question is on the display the tap returned, so no Until is needed for it.
				Assert.Contains("Вы действительно подтверждаете изменения в заказе?", phone.Display);
				phone.Tap("Да");
				phone.Until("Изменения подтверждены");
				Assert.DoesNotContain("Цена поставщика изменилась", phone.Display);
			}
		}

		[Fact]
		public void CancelRequestTakesAnAcceptedLineOffTheOrder()
		{
			using (var phone = OnOrders(Petrov))
			{
				Assert.Contains("\"Принят\"", phone.Display);
				phone.Tap("BOSCH 3397118979");
				// An accepted line offers no confirmation, only the request to take it off.
				Assert.DoesNotContain("\"Подтверждение\"", phone.Display);
				phone.Tap("Запрос на снятие");
				phone.Tap("Да");
				phone.Until("Отменено покупателем");
				Assert.Contains("\"Отменён\"", phone.Display);
			}
		}

		[Fact]
		public void PayAnOrderByCardOnThePaymentPage()
		{
			using (var phone = OnOrders())
			{
				phone.Tap("Оплатить заказ");
				// The sum offered is the user's whole debt.
				Assert.Contains("\"1 990 руб.\"", phone.Display);
				phone.Tap("Банковской картой");
				phone.Tap("Оплатить");
				// The payment page records the payment and ends at the app's finish address, which closes it.
				phone.Until("Уважаемый пользователь, команда Partsmart.example благодарит Вас за заказ.");
				// Once the page closes, the order page is back on top of the stack.
				Assert.StartsWith("TornevioOrder (stack: TornevioOrder)", phone.Display);
				phone.LogShows("/pay/");
				Assert.DoesNotContain("Оплатить заказ", phone.Display);
				Assert.DoesNotContain("Идет обработка предыдущей попытки платежа", phone.Display);
			}
		}

		[Fact]
		public void PayByTransferShowsTheDetailsAndAPaymentAttemptLocksPayingForThreeMinutes()
		{
			using (var phone = OnOrders())
			{
				phone.Tap("Оплатить заказ");
				phone.Tap("Оплатить");
				// With no method chosen, paying shows only the details dialog and opens nothing.
				Assert.Contains("\"Реквизиты для оплаты указаны в договоре\"", phone.Display);
				phone.Tap("OK");

				phone.Tap("СБП");
				phone.Tap("Оплатить");
				phone.Until("Идет обработка предыдущей попытки платежа. Повтор оплаты возможен через пару минут.");
				// This payment is handed to another app as a view intent on the server's /pay/
				// address.
				phone.LogShows("android.intent.action.VIEW " + phone.Server + "/pay/");
				// The disabled button line, any one line, then the pay caption: the pay button is
				// off while the attempt is handled.
				Assert.Matches(@"TornevioButton \(disabled\)\n.*\n\s*RLabel ""Оплатить заказ""", phone.Display);
			}
		}

		[Fact]
		public void BalanceDebtsAndBonuses()
		{
			using (var phone = OnBalance())
			{
				Assert.Contains("\"300 бонусов\"", phone.Display);
				Assert.Contains("\"Москва, Ленинский проспект\"", phone.Display);
				// Skips to the "Сумма заказов" label, then takes the next six label lines and
				// drops `LPLabel ` (8 characters), keeping the quotes.
				string balance = string.Join(" ", phone.Display.Split('\n').SkipWhile(l => !l.Contains("LPLabel \"Сумма заказов\""))
					.Where(l => l.Trim().StartsWith("LPLabel \"")).Take(6).Select(l => l.Trim().Substring(8)));
				// Three caption and value pairs; 3720 ordered less 1730 paid leaves 1990 to pay.
				Assert.Equal("\"Сумма заказов\" \"3720 руб.\" \"Оплачено\" \"1730 руб.\" \"К оплате\" \"1990 руб.\"", balance);
				Assert.Contains("RLabel \"Пополнить счет\"", phone.Display);
				// With a debt there is nothing to refund, so the refund button is absent.
				Assert.DoesNotContain("RLabel \"Возврат средств\"", phone.Display);
			}
		}

		[Fact]
		public void RefundTheOverpaymentToTheCard()
		{
			using (var phone = OnBalance(Petrov))
			{
				Assert.Contains("\"Переплата\"", phone.Display);
				phone.Tap("Возврат средств");
				// The maximum is the whole overpayment of 500.
				phone.Until("Максимальная сумма 500 руб.");
				phone.Tap("Вернуть");
				phone.Tap("Да");
				phone.Until("Операция завершена успешно.");
				// After the refund the balance row reads "К оплате" and the refund button is gone.
				Assert.Contains("\"К оплате\"", phone.Display);
				Assert.DoesNotContain("RLabel \"Возврат средств\"", phone.Display);
			}
		}

		[Fact]
		public void RefundByQuestionnaireOpensTheFormToPrint()
		{
			using (var phone = OnBalance(Petrov))
			{
				phone.Tap("Возврат средств");
				phone.Tap("Возврат безналом");
				phone.Tap("Вернуть");
				phone.Tap("Распечатать анкету");
				phone.LogShows("android.intent.action.VIEW " + phone.Server + "/img/refund_claim.png");
			}
		}

		[Fact]
		public void RemoveALinkedCard()
		{
			using (var phone = OnBalance())
			{
				phone.Tap("Привязанные карты");
				phone.Until("MIR **** 1234");
				phone.Tap("Удалить");
				// Gives the removal time to reach the server before the card list is opened again.
				phone.Do("wait 300");
				phone.Tap("Привязанные карты");
				phone.Until("Привязанных карт нет");
			}
		}

		[Fact]
		public void OldDesignOrderListHistoryAndConfirmByLongPress()
		{
			using (var phone = new Phone(properties: Phone.OldDesign))
			{
				phone.Until("Поиск");
				phone.Do("tap order");
				// The delivered order's line is not on the first page of the old list; "Загрузить
				// еще" loads it.
				phone.Until("Загрузить еще");
				Assert.DoesNotContain("\"KNECHT OC90\"", phone.Display);
				phone.Tap("Загрузить еще");
				phone.Until("KNECHT OC90");

				// A long press on the line itself, not on the element after it; the dialog it
				// opens is answered by its choice.
				phone.Do("press " + phone.NumberOf("TRW GDB1550"));
				phone.Do("answer Подтвердить");
				phone.Until("Изменения подтверждены");
			}
		}

		[Fact]
		public void OldDesignPayOnThePaymentPageAndRefundNoMoreThanTheMaximum()
		{
			using (var phone = new Phone(properties: Phone.OldDesign))
			{
				phone.Until("Поиск");
				phone.Do("tap profil");
				phone.Tap("Баланс");
				phone.Until("Банковской картой");
				phone.Tap("Банковской картой");
				phone.Until("Личный кабинет");
				phone.Tap("Баланс");
				phone.Until("\"0 руб.\"");
				Assert.DoesNotContain("Exception", phone.Log); // the payment page is closed once
			}
			// A second phone with a fresh server, as the second user, after the first is disposed.
			using (var phone = new Phone(phone: Petrov, properties: Phone.OldDesign))
			{
				phone.Until("Поиск");
				phone.Do("tap profil");
				phone.Tap("Баланс");
				phone.Until("Максимальная сумма возврата 500 руб.");
				phone.Tap("Возврат на карту");
				// The entry is filled in with the maximum; "type Entry" then names it by its
				// ClassId.
				Assert.Contains("REntry #Entry \"500\"", phone.Display);
				phone.Do("type Entry 600");
				phone.Tap("Вернуть деньги");
				// 600 is above the 500 available, so the refund is refused and the dialog must be
				// answered.
				Assert.Contains("Сумма возврата больше доступной", phone.Display);
				phone.Do("answer OK");
				phone.Do("type Entry 500");
				phone.Tap("Вернуть деньги");
				phone.Until("\"0 руб.\"");
				Assert.DoesNotContain("Возврат на карту", phone.Display);
			}
		}
	}
}
