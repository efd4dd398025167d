/*
 * Map pin label that shows surge multipliers or car counts and colours its frame by threshold.
 * Display is bound through BindingContext set to the view itself, and the setters notify the
 * binding when it changes.
 */
using SolsaTo.Data;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace SolsaTo
{

    public partial class BindingPinView : StackLayout
    {
        string _display;
        public string Display
        {
            get
            {
                return _display;
            }
            set
            {
                _display = value;
                OnPropertyChanged("Display");
            }
        }

        readonly Color noSurgeColor =   Color.FromArgb("#66666600");
        readonly Color surgeColor =Color.FromArgb("#66FF0000");
        readonly Color highSurgeColor = Color.FromArgb("#E6FF0000");
        /// <summary>
        /// Base size that the derived sizes build on: 20 for no surge, 19 for SetSurge and
        /// SetNumberOfCars.
        /// </summary>
        int largeFontSize = 17;

        public BindingPinView()
        {
            InitializeComponent();
            this.BindingContext = this;
        }

        public BindingPinView(List<Price> prices, bool isDarkMode = false, bool hide = false)
        {
            InitializeComponent();
            // A hidden pin returns before BindingContext is set, so its text stays unbound.
            if (hide)
            {
                frame.BackgroundColor = Colors.Transparent;
                frame.BorderWidth = 0;
                return;
            }
            if (isDarkMode)
            {
                frame.BorderColor = Colors.Gray;
            }

            if (prices == null)
            {
                _display = "";
                frame.BackgroundColor = noSurgeColor;

                return;
            }
            // Only the first two price filters checked for the map are shown, each matched to a
            // price by display_name.
            var mapFilters = App.Config.PriceFilter.Where(i => i.IsCheckedMap).Take(2).ToList();
            int count = 0;
            var sb = new StringBuilder();
            bool hasHigh = false;
            for (int i = 0; i < mapFilters.Count(); i++)
            {
                var item = mapFilters[i];
                var price = prices.FirstOrDefault(i => i.display_name.SafeEquals(item.Name, true));
                // Multipliers of 1 or less are neither counted nor shown.
                if (price != null && price.surge_multiplier > 1)
                {
                    count++;

                    // Each line is initial, multiplier and trend, followed by a newline.
                    sb.AppendFormat("{0}{1}{2}\n", item.Initial, price.surge_multiplier, price.trend);

                    if (price.surge_multiplier >= 2.5m)
                    {
                        hasHigh = true;
                    }
                }
            }

            // Removes the trailing newline left by the last appended line.
            if (sb.Length > 1)
            {
                sb.Length -= 1;
            }
            if (count == 0)
            {
                // With no surging filter the pin shows "1.0" at size 20 (17 + 3).
                _display = "1.0";
                frame.FontSize = largeFontSize + 3;
                frame.BackgroundColor = noSurgeColor;
            }
            else
            {
                // A single line uses size 17; with two lines the font size is left as it is.
                if (count == 1)
                {
                    frame.FontSize = largeFontSize;
                }

                // _display is assigned directly without a change notification, which works because
                // BindingContext is set afterwards.
                _display = sb.ToString();

                if (hasHigh)
                {
                    frame.BackgroundColor = highSurgeColor;
                }
                else
                {
                    frame.BackgroundColor = surgeColor;
                }

            }
            this.BindingContext = this;
        }

        /// <summary>
        /// Formats to one decimal, so 1.84 gives "1.8x". Values of 1 or less take the no-surge
        /// colour, 2.5 or more the high colour, and anything in between the surge colour.
        /// Exceptions are swallowed.
        /// </summary>
        public void SetSurge(double surge)
        {
            try
            {
                Display = $"{surge.ToString("0.0")}x";
                if (surge <= 1)
                {
                    frame.BackgroundColor = noSurgeColor;
                }
                else if (surge >= 2.5)
                {
                    frame.BackgroundColor = highSurgeColor;
                }
                else
                {

                    frame.BackgroundColor = surgeColor;
                }

                frame.BorderColor = Colors.LightGray;
                frame.FontSize = largeFontSize + 2;
                frame.Opacity = 1;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Under 10 cars takes the no-surge colour, 30 or more the high colour, so 15 cars takes
        /// the surge colour. Opacity 0.7 sets this mode apart from the full opacity of SetSurge.
        /// </summary>
        public void SetNumberOfCars(int num)
        {
            Display = $"{num}";
            if (num < 10)
            {
                frame.BackgroundColor = noSurgeColor;
            }
            else if (num >= 30)
            {
                frame.BackgroundColor = highSurgeColor;
            }
            else
            {

                frame.BackgroundColor = surgeColor;
            }


            frame.BorderColor = Colors.LightGray;
            frame.FontSize = largeFontSize + 2;
            frame.Opacity = 0.7;
        }
    }
}
