/*
 * Shows a full-screen page with a caption bar and a web view, and watches where that view
 * navigates. The constructor stores the flag and URL, builds the view and wires its handlers.
 * OnAppearing loads the content on the first appearance only. Navigating to either finish URL, or
 * to a scheme other than http or https, closes the page and calls the optional finish callback.
 * Addresses with an about scheme are blocked.
 */
using Common;
using Plugin.Fingerprint;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static System.Net.Mime.MediaTypeNames;

namespace Brinovo
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TornevioWeb : ContentPage
	{
		RWebView webG;
		string gUrl;
		int gFlag;
		bool starting;
		public TornevioWeb(int flag, string caption, string url, Action finish = null)
		{
			// Set back to false after the first load, so returning to this page later does not
			// reload the view.
			starting = true;
			gFlag = flag;
			gUrl = url;
			NavigationPage.SetHasNavigationBar(this, false);
			Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetModalPresentationStyle(On<Xamarin.Forms.PlatformConfiguration.iOS>(), Xamarin.Forms.PlatformConfiguration.iOSSpecific.UIModalPresentationStyle.FullScreen);

			InitializeComponent();
			webG = new RWebView();

			webG.Navigating += (sender, e) =>
			{

				if (e.Url == null)
					return;
				PlatformApp.OutputDebugString(e.Url.ToLower());
				var url = e.Url.ToLower();
				// Both sides are lowercased, so this is a case-insensitive prefix match.
				if (url.StartsWith(App.gFinishPayUrl.ToLower(), StringComparison.Ordinal) || url.StartsWith(App.gFinishPayUrl2.ToLower(), StringComparison.Ordinal))
				{ //если конец оплаты
					App.CloseWindow(this, "", true);
					finish?.Invoke();
					e.Cancel = true;
					return;
				}

				var sqm = url.Split(':');
				if (sqm.Count() > 0)
				{
					if (sqm[0].ToLower() == "about")
					{
						e.Cancel = true;
						return;
					}
					if (sqm[0].ToLower() != "https" && sqm[0].ToLower() != "http")
					{ //если попытка открывать внешней программой
					    PlatformApp.OpenUrl(url.StartsWith(sqm[0] + @":/", StringComparison.Ordinal) ? "https:/" + e.Url.Substring(sqm[0].Length + 2) : e.Url);
						App.CloseWindow(this, "", true);
						finish?.Invoke();
						e.Cancel = true;
						return;

					}

				}
				if (url.Length > 6 && url.Substring(0,6) == "about:")
				{
					   e.Cancel = true;
					   return;

				}
			};

			webG.Navigated += async (sender, e) =>
			{
			};

			this.main.Children.Add(webG);
			BackgroundColor = Color.FromHex(Tools.ColorRenlevexBackground);
			// The caption's back action pops this page from the navigation stack.
			TornevioTools.TornevioCaption(main, caption.ToUpper(), Tools.ColorRenlevexScheme + "renlevex_popup_back.png", null, (st) => { this.Navigation.PopAsync(); });
			SizeChanged += (object sender, EventArgs e) => {
				AbsoluteLayout.SetLayoutBounds(main, new Rectangle(0, 0, Tools.Width, Tools.Height));
				// The web view starts below Tools.TopGrid, leaving room for the caption.
				AbsoluteLayout.SetLayoutBounds(webG, new Rectangle(0, Tools.TopGrid, Tools.Width, Tools.Height - Tools.TopGrid));
			};
		}
		protected override void OnAppearing()
		{
			PlatformApp.StatusBarStyle(Tools.ColorThemeDark);

			if(!starting)
				return;

			starting = false;
			// With flag 4, gUrl holds body markup rather than an address.
			if (gFlag == 4)
			{
				var ss = new HtmlWebViewSource();
				ss.Html = "<html><body>" + gUrl + "</body></html>";
				webG.Source = ss;
			}
			else
				webG.Source = gUrl;
		}
	}
}
