/*
 * Loads store products for display and runs the inherited Purchase flow. InitProducts requests
 * only the monthly product and wraps each result in a PurchasedItem. BuyNow relies on Purchase for
 * error messages and on success refreshes the license bindings and thanks the user.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Maui;
using SolsaTo.Helpers;
using SolsaTo.Resx;
using SolsaTo.Data;

namespace SolsaTo.ViewModels
{
    public class PurchaseViewModel : MainViewModel
    {
        public ObservableCollection<PurchasedItem> Products { get; set; }
        public async Task InitProducts()
        {
            var helper = new PurchaseHelper();
            var products = await helper.GetProducts(new string[] {
                AppConfig.product_monthly
            });
            // A null result leaves Products as it was, which stays null if this has never
            // succeeded.
            if (products == null) return;

            Products = new ObservableCollection<PurchasedItem>();
            foreach (var product in products)
            {
                // Product ids that match neither constant keep the default ProductType.
                // PurchasedDate is set to now for these display items only.
                var p = new PurchasedItem();
                if (product.ProductId.SafeEquals(AppConfig.product_monthly, true))
                {
                    p.ProductType = ProductType.OneMonth;
                }
                else if (product.ProductId.SafeEquals(AppConfig.product_quarterly, true))
                {
                    p.ProductType = ProductType.ThreeMonth;
                }
                p.LocalizedPrice = product.LocalizedPrice;
                p.PurchasedDate = DateTime.Now;
                Products.Add(p);
            }
            this.OnPropertyChanged("Products");
        }
        public async Task BuyNow(string productId)
        {
            // Purchase has already shown any failure message, so a false result needs nothing more
            // here.
            if (await Purchase(productId))
            {
                this.OnPropertyChanged("LicenseState");
                this.OnPropertyChanged("IsPremium");
                MessageBox.Show(AppResources.PURCHASE_THANK_YOU, "");
            }
        }
    }
}
