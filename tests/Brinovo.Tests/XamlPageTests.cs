using Xamarin.Forms;
using Xunit;

namespace Brinovo.Tests
{
	// Tests that drive the one screen and UI thread of the Xamarin.Forms stand-in share this collection.
	[Collection("Screen")]
	public class XamlPageTests
	{
		[Fact]
		public void PageShowsItsXamlWhenPushed()
		{
			Screen.OnUiThread(() =>
			{
				var start = new ContentPage();
				new Application().MainPage = new NavigationPage(start);
				start.Navigation.PushAsync(new MainPage());
			});
			string shown = Screen.Show();
			Assert.StartsWith("MainPage (stack: ContentPage > MainPage)", shown);
			Assert.Contains("      Label \"Welcome to Xamarin.Forms!\"", shown);
			Assert.Contains("    Label \"Learn more at https://aka.ms/xamarin-quickstart\"", shown);
		}
	}
}
