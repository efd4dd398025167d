/*
 * Shows a popup for editing an existing map pin or adding one at a map position, backed by an
 * EditPinViewModel. EditPin and NewPin show the popup and await a task that Popup_Closed completes
 * with Result. Each button handler sets Result before calling Close, so the awaiting caller
 * receives that outcome. If Result was never set, the task completes with null.
 */
using System.Security.Cryptography.X509Certificates;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Maui.GoogleMaps;
using Microsoft.Maui.Platform;
using SolsaTo.Resx;
using SolsaTo.ViewModels;



namespace SolsaTo.Views;

public partial class EditPinPopup : CommunityToolkit.Maui.Views.Popup
{
    /// <summary>
    /// Outcome handed to the caller. IsOk false means cancelled. After a delete, Mode is
    /// EditMode.Delete and Pin is the pin that was targeted.
    /// </summary>
    public class EditPinResult  {
        public bool IsOk { get; set; }
        public Pin Pin { get; set; }

		public EditMode Mode { get; set; }
    }

    public EditPinResult Result { get; private set; }

	private TaskCompletionSource<EditPinResult> _taskCompletionSource;

	public Task<EditPinResult> PopupDismissedTask => _taskCompletionSource.Task;

	private EditPinViewModel vm;


    public EditPinPopup(Pin pin)
        {
            InitializeComponent();
            vm = new EditPinViewModel(pin);
            BindingContext = vm;
            // Delete is offered only when editing an existing pin. The Position constructor hides
            // it.
            btn_delete.IsVisible = true;
            _taskCompletionSource = new TaskCompletionSource<EditPinResult>();
        }

        public EditPinPopup(Position p)
        {
            InitializeComponent();

            vm = new EditPinViewModel(p);
            BindingContext = vm;
            btn_delete.IsVisible = false;
            _taskCompletionSource = new TaskCompletionSource<EditPinResult>();
    }

	public static async Task<EditPinPopup.EditPinResult> EditPin(Pin pin)
	{
		var popup = new EditPinPopup(pin);

		Application.Current.MainPage.ShowPopup(popup);

		return await popup.PopupDismissedTask;
	}

    public static async Task<EditPinPopup.EditPinResult> NewPin(Position point)
    {
        var popup = new EditPinPopup(point);

        Application.Current.MainPage.ShowPopup(popup);

        return await popup.PopupDismissedTask;
    }

	private async void cancel_clicked(object sender, EventArgs e)
	{
		try
		{
			Result = new EditPinResult() { IsOk = false };
			Close(null);

		}
		catch (Exception ex)
		{
            vm.ErrorHandling(ex, "");
		}
	}

	private async void ok_clicked(object sender, EventArgs e)
	{
		try
		{
            vm.Save();

			// Built after Save so it carries the saved pin and the mode reported by the view
			// model.
			Result = new EditPinResult() { Pin = vm.Pin, IsOk = true, Mode = vm.Mode };
            vm.RefreshGroup();
            Close(null);
		} catch (Exception ex)
		{
            vm.ErrorHandling(ex, "");
        }
    }

	private async void delete_clicked(object sender, EventArgs e)
	{
		try
		{
			bool res = await Application.Current.MainPage.DisplayAlert(AppResources.TITLE_DELETE, string.Format(AppResources.MSG_DELETE_CONFIRM, vm.Pin.Label), AppResources.TEXT_YES, AppResources.TEXT_NO);
			// Declining the confirmation leaves the popup open and Result unchanged.
			if (res != true)
				return;

			// Result records the pin before RemovePin runs.
			Result = new EditPinResult() { Pin = vm.Pin, IsOk = true, Mode=EditMode.Delete };

			vm.RemovePin();
            vm.RefreshGroup();
            Close(null);
		}
		catch (Exception ex)
		{
            vm.ErrorHandling(ex, "");
        }
    }

	private void Popup_Closed(object sender, PopupClosedEventArgs e)
	{
       // SetResult throws if the task is already complete, so this must run only once per popup.
       _taskCompletionSource.SetResult(Result);
    }
}
