/*
 * Builds the template for group rows: a horizontal row holding a switch bound to the item's
 * IsChecked and a label bound to its Name, wired to the page's group_toggled and groupNameClicked
 * handlers.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SolsaTo
{
    public partial class MainPage : ContentPage
    {
        private DataTemplate CreateGroupTemplate()
        {
            // The factory runs for each row created, so every row gets its own controls and
            // handler subscriptions.
            return new DataTemplate(() =>
            {
                Switch groupSwitch = new Switch
                {
                    Margin = new Thickness(10.0, 0.0, 0.0, 0.0),
                    VerticalOptions = LayoutOptions.Center
                };
                groupSwitch.SetBinding(Switch.IsToggledProperty, "IsChecked");
                // Since IsToggled is bound, this can also fire when the bound value changes, not
                // only when the user taps.
                groupSwitch.Toggled += group_toggled;

                CustomLabel nameLabel = new CustomLabel
                {
                    Margin = new Thickness(3.0, 3.0, 10.0, 3.0),
                    VerticalOptions = LayoutOptions.Center
                };
                nameLabel.SetBinding(Label.TextProperty, "Name");
                // Black text under the light theme, white under dark.
                nameLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                nameLabel.OnDoubleClicked += groupNameClicked;

                StackLayout row = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };
                row.Children.Add(groupSwitch);
                row.Children.Add(nameLabel);
                return row;
            });
        }
    }
}
