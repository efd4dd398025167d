/*
 * Login page view model; it adds no members and relies entirely on BaseViewModel's shared
 * behavior.
 */
using SolsaTo.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Devices.Sensors;
using CommunityToolkit.Maui;

namespace SolsaTo.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        public LoginViewModel() : base()
        {
        }
    }
}
