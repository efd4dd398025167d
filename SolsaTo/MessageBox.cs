/*
 * Wraps the app's user-facing dialogs: alerts shown through the current main page, toasts from the
 * Community Toolkit, and text prompts from Acr.UserDialogs. Button labels come from localized
 * resources.
 */
using Acr.UserDialogs;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;

namespace SolsaTo
{
    public class MessageBox
    {
        /// <summary>
        /// Fire-and-forget: the alert is queued on the main thread and the method returns before it
        /// is shown or dismissed. This lets it be called from a background thread.
        /// </summary>
        public static void Show(string message, string title = "")
        {
            var cancel = Resx.AppResources.TEXT_OK;
            Device.BeginInvokeOnMainThread(() =>
            {
                Application.Current.MainPage.DisplayAlert(title, message, cancel);
            });
        }

        public static async Task Toast(string message, int timeout = 3)
        {
            ToastDuration duration = ToastDuration.Short;
            // Maps seconds onto the toolkit's two lengths: under 3 gives Short, and 3 or more
            // gives Long. The exact number is not otherwise used.
            if (timeout >= 3)
                duration = ToastDuration.Long;
            double fontSize = 14;
            var toast = CommunityToolkit.Maui.Alerts.Toast.Make(message, duration, fontSize);
            await toast.Show();
        }

        public static async Task<string> Prompt(string title, string message, InputType inputType, string placeholder = "")
        {
            // A cancelled prompt returns an empty string, the same as an accepted empty entry, so
            // callers cannot tell the two apart.
            var iPrompt = await UserDialogs.Instance.PromptAsync(message, title, Resx.AppResources.TEXT_OK, Resx.AppResources.TEXT_CANCEL, placeholder, inputType);
            // Waits half a second after the dialog closes before returning.
            await Task.Delay(500);
            if (iPrompt.Ok)
                return iPrompt.Value;

            return "";
        }

        /// <summary>
        /// Built through PromptConfig so it can cap the input length and choose whether the dialog
        /// can be cancelled. A cancel still returns an empty string.
        /// </summary>
        public static async Task<string> Prompt(string title, string message, InputType inputType, int maxLength, bool cancel = true)
        {
            var prompt_options = new PromptConfig();
            prompt_options.SetTitle(title);
            prompt_options.SetMessage(message);
            prompt_options.SetInputMode(inputType);
            prompt_options.SetMaxLength(maxLength);
            prompt_options.IsCancellable = cancel;
            prompt_options.SetOkText(Resx.AppResources.TEXT_OK);
            prompt_options.SetCancelText(Resx.AppResources.TEXT_CANCEL);

            var iPrompt = await UserDialogs.Instance.PromptAsync(prompt_options);
            await Task.Delay(500);
            if (iPrompt.Ok)
                return iPrompt.Value;

            return "";
        }
    }
}
