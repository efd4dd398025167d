#nullable disable
using System.Text.Json;
using Microsoft.Maui.Controls.Shapes;

using SolsaTo.Views.Icons;
using SolsaTo.Services;

namespace SolsaTo;

public partial class MainPage : ContentPage
{
	public MainPage()
	{
		// Loads MainPage.xaml; each event handler it names must exist on this class.
		InitializeComponent();
	}
}
