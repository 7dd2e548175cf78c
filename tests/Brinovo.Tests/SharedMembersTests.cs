using System.Collections.Generic;
using System.Linq;
using Common;
using Xamarin.Forms;
using Xunit;

namespace Brinovo.Tests
{
	// The rules of the App, Tools and Utils members that the pages call (issue 6).
	[Collection("Screen")]
	public class SharedMembersTests
	{
		// App.ReloadCars: rows = Utils.DictFromString(st); CarList = Utils.DatasetFromString(Tools.DicValueString(rows, "Items")).
		// Keys are read in any case; a page that is not JSON (a proxy's HTML error) gives nothing instead of throwing.
		[Fact]
		public void ServerAnswerIsReadAsDictionaryAndRows()
		{
			var rows = Utils.DictFromString("{\"Items\":[{\"CarId\":7,\"Title\":\"Kia Rio\"},{\"CarId\":9,\"Title\":\"Lada Vesta\"}],\"Message\":\"\"}");
			List<Dictionary<string, object>> cars = Utils.DatasetFromString(Tools.DicValueString(rows, "items"));

			Assert.Equal(new[] { "7", "9" }, cars.Select(c => Tools.DicValueString(c, "carid")));
			Assert.Equal("Lada Vesta", Tools.DicValueString(cars[1], "TITLE"));
			Assert.Empty(Utils.DictFromString("<!DOCTYPE html><html>502</html>"));
			Assert.Empty(Utils.DatasetFromString("<!DOCTYPE html><html>502</html>"));
		}

		// Sums and counts come as Russian texts ("1 990 руб.", a decimal comma); TornevioOrder keeps only the digits of an order line's
		// Price, TornevioBasket keeps the digits and separators of BaseTotal.
		[Fact]
		public void NumbersAreReadFromRussianTexts()
		{
			Assert.Equal(1990.5, Tools.ToDouble("1 990,5"));
			Assert.Equal(12, Tools.ToInt("12,7"));
			Assert.Equal("1990", new string("1 990 руб.".Where(Utils.CharIsNumber).ToArray()));
			Assert.Equal(2090, Tools.ToDouble(Utils.JustSignes("2 090 руб.")));
		}

		// The swipe bar and shadows are the frame's colour 10% darker; an ARGB colour keeps its alpha.
		[Fact]
		public void ColorDarkerDarkensEachChannel()
		{
			Assert.Equal("E5E5E5", Utils.ColorDarker("FFFFFF", 10));
			Assert.Equal("E10C1C", Utils.ColorDarker("#FA0E20", 10));
			Assert.Equal("80E5E5E5", Utils.ColorDarker("80FFFFFF", 10));
		}

		// The catalogue's filter names and values (TornevioUcat) come with HTML tags that the popup shows as plain text.
		[Fact]
		public void FilterNamesLoseTheirTags()
		{
			Assert.Equal("Вязкость SAE 5W-30", Tools.TrimHtml("Вязкость <b>SAE</b> <font color=\"red\">5W-30</font>"));
		}

		// Order: App.CellPosition finds a row by its key (1-based section and row) to replace it; a key that is not there gives null.
		[Fact]
		public void CellPositionFindsTheRowByItsKey()
		{
			Screen.OnUiThread(() =>
			{
				var grid = new RTableView();
				grid.Root.Add(new TableSection { new ViewCell { View = new AbsoluteLayout { ClassId = "ADDRESS" } } });
				grid.Root.Add(new TableSection { new ViewCell { View = new AbsoluteLayout { ClassId = "COMMENT" } }, new ViewCell { View = new AbsoluteLayout { ClassId = "INSURE" } } });

				CellPos pos = App.CellPosition(grid, "INSURE");
				Assert.Equal(2, pos.section);
				Assert.Equal(2, pos.row);
				Assert.Null(App.CellPosition(grid, "DELIVERYDATE"));
			});
		}

		// The new car form closes a list popup by its class and opens the next one under the same class (AlroLio/Tornevio.cs).
		[Fact]
		public void PopupClosedByItsClassCanOpenAgain()
		{
			Screen.OnUiThread(() =>
			{
				Tools.ColorRenlevexFrame = "FFFFFF";
				var main = new AbsoluteLayout();
				var other = new Label { ClassId = "caption" };
				main.Children.Add(other);
				new TornevioPopup("Тип ТС", main, "");
				Assert.True(Tools.TornevioPopupCheck(main, "Тип ТС"));

				Tools.TornevioPopupClose(main, "Тип ТС");
				Assert.False(Tools.TornevioPopupCheck(main, "Тип ТС"));
				Assert.Equal(new View[] { other }, main.Children.ToArray());

				new TornevioPopup("Тип ТС", main, "");
				Assert.Equal(3, main.Children.Count);
			});
		}
	}
}
