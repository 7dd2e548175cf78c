/*
 * Code-behind for the main page; it only loads its XAML-defined content.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Brinovo
{
	public partial class MainPage : ContentPage
	{
		public MainPage()
		{
			InitializeComponent();
		}
	}
}
