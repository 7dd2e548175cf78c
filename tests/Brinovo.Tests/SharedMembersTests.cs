using System.Collections.Generic;
using System.Linq;
using Common;
using Xunit;

namespace Brinovo.Tests
{
	// The rules of the App, Tools and Utils members that the pages call.
	public class SharedMembersTests
	{
		// App.ReloadCars: rows = Utils.DictFromString(st); CarList = Utils.DatasetFromString(Tools.DicValueString(rows, "Items")).
		// Keys are read in any case; a page that is not JSON (a proxy's HTML error) gives nothing instead of throwing.
		[Fact]
		public void ServerAnswerIsReadAsDictionaryAndRows()
		{
			var rows = Utils.DictFromString("{\"Items\":[{\"CarId\":7,\"Title\":\"Kia Rio\"},{\"CarId\":9,\"Title\":\"Lada Vesta\"}],\"Message\":\"\"}");
			// The key "items" reads "Items": keys are matched in any case.
			List<Dictionary<string, object>> cars = Utils.DatasetFromString(Tools.DicValueString(rows, "items"));

			// Numbers in the rows are read back as strings: 7 becomes "7".
			Assert.Equal(new[] { "7", "9" }, cars.Select(c => Tools.DicValueString(c, "carid")));
			Assert.Equal("Lada Vesta", Tools.DicValueString(cars[1], "TITLE"));
			// An HTML error page gives an empty result instead of throwing.
			Assert.Empty(Utils.DictFromString("<!DOCTYPE html><html>502</html>"));
			Assert.Empty(Utils.DatasetFromString("<!DOCTYPE html><html>502</html>"));
		}

		// Sums and counts come as Russian texts ("1 990 руб.", a decimal comma); TornevioBasket keeps the digits and separators of BaseTotal.
		[Fact]
		public void NumbersAreReadFromRussianTexts()
		{
			// A space as thousands separator and a decimal comma: "1 990,5" is 1990.5.
			Assert.Equal(1990.5, Tools.ToDouble("1 990,5"));
			// The fraction is dropped, not rounded: "12,7" gives 12, not 13.
			Assert.Equal(12, Tools.ToInt("12,7"));
			// " руб." is dropped, so "2 090" reads as 2090.
			Assert.Equal(2090, Tools.ToDouble(Utils.JustSignes("2 090 руб.")));
		}

		// The catalogue's filter names and values (TornevioUcat) come with HTML tags that the popup shows as plain text.
		[Fact]
		public void FilterNamesLoseTheirTags()
		{
			// Only the tags are removed; the spaces between them stay.
			Assert.Equal("Вязкость SAE 5W-30", Tools.TrimHtml("Вязкость <b>SAE</b> <font color=\"red\">5W-30</font>"));
		}
	}
}
