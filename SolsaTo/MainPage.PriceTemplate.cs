/*
 * Builds the row template for a price list. Each row is a grid of five fixed-width columns: the
 * name and quote price stacked in the first column, four numeric entries bound two-way to
 * BasePrice through BasePrice4 in the next four, and a thin line along the bottom. Each entry's
 * visibility comes from the page resource SelectedBasePriceVisibilityConverter, which is given the
 * row's SelectedBasePriceIndex and that entry's own index, "0" to "3". The resource is looked up
 * each time a row is built, so the page's Resources must already hold it.
 */
using CommunityToolkit.Maui.Views;
using Plugin.InAppBilling;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Maui.Converters;
using Microsoft.Maui.Layouts;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.ComponentModel.DataAnnotations;

namespace SolsaTo
{
    public partial class MainPage : ContentPage
    {
        // DataTemplate implementation that displays the price view.
        private DataTemplate LoadDataTemplate()
        {
            // The factory lambda runs once for each row the list creates, so every row gets its
            // own controls, and the binding paths resolve against that row's BindingContext.
            var cell = new DataTemplate(() =>
            {
                var grid = new Grid();
                // The widths add up to 320 units: 80 for the name column and 60 for each of the
                // four entry columns.
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = 80 });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = 60 });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = 60 });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = 60 });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = 60 });
                // The stack goes in column 0 and row 0, with the name label above the quote label.
                var grid2 = new StackLayout();
                grid2.SetValue(Grid.ColumnProperty, 0);
                var gridCell = new Label();
                gridCell.SetBinding(Label.TextProperty, new Binding("Name"));
                gridCell.StyleClass = new List<string> { "Body" };
                gridCell.VerticalOptions = LayoutOptions.Center;
                grid2.Children.Add(gridCell);
                var gridCell2 = new Label();
                gridCell2.SetBinding(Label.TextProperty, new Binding("QuotePrice"));
                gridCell2.StyleClass = new List<string> { "Body" };
                gridCell2.VerticalOptions = LayoutOptions.Center;
                grid2.Children.Add(gridCell2);
                grid.Children.Add(grid2);
                var gridCell3 = new Entry();
                gridCell3.SetValue(Grid.ColumnProperty, 1);
                gridCell3.SetValue(VisualElement.WidthRequestProperty, 60d);
                // The keyboard is converted from its invariant string name and only picks which
                // on-screen keyboard appears.
                gridCell3.SetValue(Entry.KeyboardProperty, new KeyboardTypeConverter().ConvertFromInvariantString("Numeric"));
                // TwoWay mode writes typed text back to BasePrice on the row item, as well as
                // showing its current value.
                gridCell3.SetBinding(Entry.TextProperty, new Binding("BasePrice", BindingMode.TwoWay));
                // The resource indexer throws if the key is missing, so this line fails at row
                // creation. The parameter "0" ties this entry to index 0.
                gridCell3.SetBinding(VisualElement.IsVisibleProperty, new Binding("SelectedBasePriceIndex", converter: (IValueConverter)this.Resources["SelectedBasePriceVisibilityConverter"], converterParameter: "0"));
                grid.Children.Add(gridCell3);
                var gridCell4 = new Entry();
                gridCell4.SetValue(Grid.ColumnProperty, 2);
                gridCell4.SetValue(VisualElement.WidthRequestProperty, 60d);
                gridCell4.SetValue(Entry.KeyboardProperty, new KeyboardTypeConverter().ConvertFromInvariantString("Numeric"));
                // This follows the same pattern as column 1, but for BasePrice2 and index "1".
                gridCell4.SetBinding(Entry.TextProperty, new Binding("BasePrice2", BindingMode.TwoWay));
                gridCell4.SetBinding(VisualElement.IsVisibleProperty, new Binding("SelectedBasePriceIndex", converter: (IValueConverter)this.Resources["SelectedBasePriceVisibilityConverter"], converterParameter: "1"));
                grid.Children.Add(gridCell4);
                var gridCell5 = new Entry();
                gridCell5.SetValue(Grid.ColumnProperty, 3);
                gridCell5.SetValue(VisualElement.WidthRequestProperty, 60d);
                gridCell5.SetValue(Entry.KeyboardProperty, new KeyboardTypeConverter().ConvertFromInvariantString("Numeric"));
                // Bound to BasePrice3 and tied to index "2".
                gridCell5.SetBinding(Entry.TextProperty, new Binding("BasePrice3", BindingMode.TwoWay));
                gridCell5.SetBinding(VisualElement.IsVisibleProperty, new Binding("SelectedBasePriceIndex", converter: (IValueConverter)this.Resources["SelectedBasePriceVisibilityConverter"], converterParameter: "2"));
                grid.Children.Add(gridCell5);
                var gridCell6 = new Entry();
                gridCell6.SetValue(Grid.ColumnProperty, 4);
                gridCell6.SetValue(VisualElement.WidthRequestProperty, 60d);
                gridCell6.SetValue(Entry.KeyboardProperty, new KeyboardTypeConverter().ConvertFromInvariantString("Numeric"));
                // Bound to BasePrice4 and tied to index "3".
                gridCell6.SetBinding(Entry.TextProperty, new Binding("BasePrice4", BindingMode.TwoWay));
                gridCell6.SetBinding(VisualElement.IsVisibleProperty, new Binding("SelectedBasePriceIndex", converter: (IValueConverter)this.Resources["SelectedBasePriceVisibilityConverter"], converterParameter: "3"));
                grid.Children.Add(gridCell6);
                // A separator one unit high that spans all five columns and sits at the bottom of
                // the row.
                var gridCell7 = new BoxView();
                gridCell7.SetValue(VisualElement.HeightRequestProperty, 1d);
                gridCell7.SetValue(Grid.ColumnSpanProperty, 5);
                gridCell7.SetValue(View.VerticalOptionsProperty, LayoutOptions.End);
                grid.Children.Add(gridCell7);
                return grid;
            });
            // The template is returned unattached, and the caller decides which list uses it.
            return cell;
        }
    }
}
