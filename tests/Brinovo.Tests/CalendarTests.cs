using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace Brinovo.Tests
{
	[Collection("Screen")]
	public class CalendarTests
	{
		// The calendar of App.PopupCalendar opens on the current month; the user pages with "nextmonth".
		// Its weeks start on Monday ("Пн,...,Вс"), so a month that starts on a Sunday shows its 1st in the last column.
		[Fact]
		public void MonthStartingOnSundayShowsItsFirstDayAtTheEndOfTheFirstWeek()
		{
			DateTime month = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
			int taps = 0;
			// Counts the "nextmonth" taps needed to reach the first month, from this one on, that
			// starts on a Sunday.
			for (; month.DayOfWeek != DayOfWeek.Sunday; taps++) month = month.AddMonths(1);

			Common.Calendar cal = Screen.OnUiThread(() =>
			{
				// Built on the UI thread, since Xamarin.Forms views must be created there.
				Common.Calendar c = new Common.Calendar(354, 354);
				c.SetDate("", "", "");
				new Application().MainPage = new ContentPage { Content = new AbsoluteLayout { Children = { c } } };
				return c;
			});
			Screen.Show();
			for (int i = 0; i < taps; i++) Screen.Execute("tap nextmonth");

			// Only the shown month's layout sits at TranslationX 0; the others are held off
			// screen.
			List<string> days = Screen.OnUiThread(() => cal.Children.OfType<AbsoluteLayout>().Single(l => l.TranslationX == 0)
				.Children.OfType<Label>().Where(l => int.TryParse(l.Text, out _)).Select(l => l.ClassId).Distinct().ToList());

			// Six weeks of seven days: 42 cells, days of the months before and after included.
			Assert.Equal(42, days.Count);
			// With Monday first, a Sunday 1st leaves six days of the month before in the first
			// row.
			Assert.Equal(month.AddDays(-6).ToString("dd.MM.yyyy"), days[0]);
			Assert.Equal(month.ToString("dd.MM.yyyy"), days[6]);
		}
	}
}
