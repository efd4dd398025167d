/*
 * Shows a purchase popup that lists subscription products and starts buying the chosen one. When
 * the popup opens, the view model loads the products and the list is sized to fit them. A row's
 * button, a tap on a list row, buy1 or buy3 each picks a product id from AppConfig and awaits
 * vm.BuyNow. The popup closes only if that completes; a failure goes to vm.ErrorHandling and
 * leaves the popup open.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using SolsaTo.Data;
using SolsaTo.ViewModels;

namespace SolsaTo.Views;

public partial class PurchasePage : Popup {
	PurchaseViewModel vm;

	public PurchasePage() {

		InitializeComponent();
		// One vm instance is both the BindingContext and the target of every handler, so the
		// loaded products are shared state.
		vm = new PurchaseViewModel();
		BindingContext = vm;
				

        // Labels raise no click event, so taps on lblPrivacy and lblTerms are caught by gesture
        // recognizers.
        var tapPrivacy = new TapGestureRecognizer();
        tapPrivacy.Tapped += (object s, TappedEventArgs e) => {
            OnPrivacyClick();
        };
        lblPrivacy.GestureRecognizers.Add(tapPrivacy);
        var tapTerms = new TapGestureRecognizer();
        tapTerms.Tapped += (object s, TappedEventArgs e) => {
            OnTermsClick();
        };
        lblTerms.GestureRecognizers.Add(tapTerms);
    }

    // Nuget CommunityToolkit.Maui.Views
    // https://learn.microsoft.com/en-us/dotnet/communitytoolkit/maui/views/popup

    void OnPrivacyClick() {
        Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri("https://www.appvendor.example/page/Privacy-Statement-for-SolsaTo.aspx"));
    }

    void OnTermsClick() {
        Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(new Uri("https://www.appvendor.example/page/SolsaTo-Terms-of-Use.aspx"));
    }

    // click Cancel button
    void BtnCancel_Clicked(object sender, EventArgs e) {
		Close();
	}
		

	async void Popup_Opened(object sender, PopupOpenedEventArgs e) {
		try {
			await vm.InitProducts();
			// The list's height is set to RowHeight times the product count so it fits every row;
			// for example, 2 products at row height 60 gives 120.
			lstProduct.HeightRequest = lstProduct.RowHeight * vm.Products.Count;
		} catch (Exception ex) {
			vm.ErrorHandling(ex);
		}
	}


	// subscribe purchase
	async void Buynow_Clicked(object sender, EventArgs e) {
		// Each row's button inherits that row's PurchasedItem as its BindingContext, which tells
		// the handler which product was chosen.
		if (sender is not Button btn) return;
		if (btn.BindingContext is not PurchasedItem obj) return;
        try {
			switch (obj.ProductType) {
                case ProductType.OneMonth: 
					await vm.BuyNow(AppConfig.product_monthly); break;
                case ProductType.ThreeMonth:
					await vm.BuyNow(AppConfig.product_quarterly); break;
            }
			// A ProductType other than these two buys nothing but still closes the popup.
			Close();
		} catch (Exception ex) {
			vm.ErrorHandling(ex, "Unable to purchase: ");
		}
	}

    async void listview_tapped(System.Object sender, Microsoft.Maui.Controls.ItemTappedEventArgs e) {
		if (e.Item is not PurchasedItem obj) return;

        try {
            switch (obj.ProductType) {
                case ProductType.OneMonth: 
					await vm.BuyNow(AppConfig.product_monthly); break;
                case ProductType.ThreeMonth:
					await vm.BuyNow(AppConfig.product_quarterly); break;
            }
			Close();
		} catch (Exception ex) {
			vm.ErrorHandling(ex, "Unable to purchase: ");
		}
	}	


	async void buy1(object sender, EventArgs e) {
        try {
			await vm.BuyNow(AppConfig.product_monthly); Close();
		} catch (Exception ex) {
			vm.ErrorHandling(ex, "Unable to purchase: ");
		}
    }

	async void buy3(object sender, EventArgs e) {
        try {
			await vm.BuyNow(AppConfig.product_quarterly); Close();
		} catch (Exception ex) {
			vm.ErrorHandling(ex, "Unable to purchase: ");
		}
    }

	/// <summary>
	/// Each call creates a new popup with its own view model and shows it over the current main
	/// page.
	/// </summary>
	public static async void ShowPurchase() {
        // open popup
        var popup = new PurchasePage();
        Application.Current.MainPage.ShowPopup(popup);
    }
}
