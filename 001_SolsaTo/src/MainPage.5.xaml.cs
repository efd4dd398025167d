using Microsoft.Maui.Controls;

namespace SolsaTo
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            // Builds the XAML layout; named elements are null until this runs.
            InitializeComponent();
        }
    }
}
