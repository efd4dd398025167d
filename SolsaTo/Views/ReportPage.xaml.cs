/*
 * Shows a popup that either reports a new alert at a coordinate or views an existing one,
 * depending on which constructor runs. The static ReportAlert and ViewAlert helpers show the popup
 * on the main page and await PopupDismissedTask. That task completes with the result field when
 * the popup closes. In new mode the user can attach a camera or gallery photo, which is resized
 * and stored on the view model, and ok_clicked saves the report. In view mode, verify and dispute
 * send at most one vote per alert id, tracked in a shared runtime list.
 */
using CommunityToolkit.Maui.Views;
using SolsaTo.Data;
using SolsaTo.Resx;
using SolsaTo.ViewModels;

namespace SolsaTo.Views;

public partial class ReportPage : Popup
{
    /// <summary>
    /// Completed in Popup_Closed, so anything awaiting PopupDismissedTask resumes only once the
    /// popup has closed.
    /// </summary>
    private TaskCompletionSource<bool> _taskCompletionSource;
    private ReportEventViewModel vm;
    
    public ReportPage(double lat, double lon)
    {
        InitializeComponent();

        _taskCompletionSource = new TaskCompletionSource<bool>();

        vm = new ReportEventViewModel(lat, lon);
        this.BindingContext = vm;

        vm.Alert.Latitude = lat;
        vm.Alert.Longitude = lon;
        
        
        // New mode shows only the entry frame; the view constructor does the reverse.
        frmNew.IsVisible = true;
        frmView.IsVisible = false;
    }

    public ReportPage(ReportingEvent evnt)
    {
        
        try
        {
            InitializeComponent();

            _taskCompletionSource = new TaskCompletionSource<bool>();

            vm = new ReportEventViewModel(evnt);
            this.BindingContext = vm;
            // Busy is set for the duration of setup and cleared in finally even when setup throws,
            // as long as the view model was created.
            vm.IsBusy = true;
            
            
            frmView.IsVisible = true;
            frmNew.IsVisible = false;
            
            var imageTap = new TapGestureRecognizer();
            // Tapping the image closes this popup and pushes a PhotoViewer for the event id. After
            // that viewer is dismissed, a fresh view popup for the same event opens, so the user
            // lands back on the details.
            imageTap.Tapped += async (sender, e) =>
            {
                Close();

                var viewer = new PhotoViewer(evnt.Id);
                await Application.Current.MainPage.Navigation.PushAsync(viewer);
                await viewer.PopupDismissedTask;

                await ReportPage.ViewAlert(evnt);
            };
            img.GestureRecognizers.Add(imageTap);
            
            // Width is fixed at 380, and the height comes from the view model's ViewerHeight.
            this.Size = new Size(380, vm.ViewerHeight);
        }
        catch (Exception ex)
        {
            // Setup failures are tracked and swallowed, so the constructor still returns a popup
            // that may be only partly set up.
            ex.TrackError();
        }
        finally
        {
            if (vm != null)
            {
                vm.IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Stays false unless ok_clicked saves a new report; PopupDismissedTask yields this value.
    /// </summary>
    bool result = false;
    public Task<bool> PopupDismissedTask => _taskCompletionSource.Task;
    private void Popup_Closed(object sender, CommunityToolkit.Maui.Core.PopupClosedEventArgs e)
    {
        // Runs on every close path, including Close() from the buttons and the image tap, so
        // awaiting callers resume.
        _taskCompletionSource.SetResult(result);
    }

    private void Closed_Clicked(object sender, EventArgs e)
    {
        Close();
    }

    private async void ok_clicked(object sender, EventArgs e)
    {
        try
        {
            // In any other mode nothing is saved; the button only closes the popup and shows the
            // toast.
            if (vm.EditMode == ReportEventViewModel.Mode.New)
            {
                result = await vm.SaveNew();
            }
            
            // The result is assigned before Close, so Popup_Closed hands the saved value to the
            // waiting caller.
            Close();
            
            await MessageBox.Toast(AppResources.DRIVERS_ALERT_MSG_REPORT);
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);
        }
    }

    public static async Task<bool> ReportAlert(double lat, double lon)
    {
        var popup = new ReportPage(lat, lon);
        Application.Current.MainPage.ShowPopup(popup);
        // Yields the SaveNew result when the user saves a new report, and false when the popup is
        // closed any other way.
        return await popup.PopupDismissedTask;
    }

    public static async Task ViewAlert(ReportingEvent evnt)
    {
        var popup = new ReportPage(evnt);
        Application.Current.MainPage.ShowPopup(popup);
        await popup.PopupDismissedTask;
    }

    private async void cameraClicked_Clicked(object sender, EventArgs e)
    {
        try
        {

            var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
            if (status != PermissionStatus.Granted)
            {
                // Permission is requested only when it is not already granted; a denial returns
                // quietly without a photo.
                status = await Permissions.RequestAsync<Permissions.Camera>();

                if (status != PermissionStatus.Granted)
                {
                    return;
                }
            }

            // A null result means the user cancelled, and nothing changes.
            var result = await MediaPicker.CapturePhotoAsync();
            if (result != null)
            {
                using var stream = await result.OpenReadAsync();
                // The bytes are kept in memory so the preview lambda can create a fresh stream
                // each time the image source is read.
                var bytes = stream.ToByteArray();

                image.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
                // The scale is 0.5 on most platforms and 0.4 on iOS; the resized bytes, not the
                // original, become the attachment.
                var scale = 0.5f;
                if (DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    scale = 0.4f;
                }

                var resizedImage = await ImageResizer.ResizeImage(bytes, scale, 70);
                vm.AttachmentStream = new MemoryStream(resizedImage);
                
                
                // The frame and popup grow to a height of 800 to make room for the preview.
                this.frmNew.HeightRequest = 800;
                this.Size = new Size(380, 800);
            }
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);
        }
    }

    private async void gallery_clicked(object sender, EventArgs e)
    {
        try
        {

            // Same flow as the camera handler, but it uses the Photos permission and the gallery
            // picker.
            var status = await Permissions.CheckStatusAsync<Permissions.Photos>();
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.Photos>();

                if (status != PermissionStatus.Granted)
                {
                    return;
                }
            }

            var result = await MediaPicker.PickPhotoAsync();
            if (result != null)
            {
                using var stream = await result.OpenReadAsync();
                var bytes = stream.ToByteArray();

                image.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
                
                
                var scale = 0.5f;
                if (DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    scale = 0.4f;
                }
                
                var resizedImage = await ImageResizer.ResizeImage(bytes, scale, 70);
                vm.AttachmentStream = new MemoryStream(resizedImage);
                
                
                this.frmNew.HeightRequest = 800;
                this.Size = new Size(380, 800);
            }
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);
        }
    }

    private async void btnVerify_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Verify and dispute share this list, so any earlier vote on this alert in the session
            // blocks both buttons.
            if(App.RuntimeConfig.VerifyList.Contains(vm.Alert.Id))
            {
                return;
            }
            await vm.Verify();
            
            Close();
            
            await MessageBox.Toast(AppResources.DRIVERS_ALERT_MSG_REPORT);
            
            // The id is recorded only after the call succeeds; if Verify throws, ErrorHandling
            // runs and the user can try again.
            App.RuntimeConfig.VerifyList.Add(vm.Alert.Id);
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);
        }
    }

    private async void btnDispute_Clicked(object sender, EventArgs e)
    {
        try
        {
            if(App.RuntimeConfig.VerifyList.Contains(vm.Alert.Id))
            {
                return;
            }
            await vm.Dispute();
            
            Close();
            
            await MessageBox.Toast(AppResources.DRIVERS_ALERT_MSG_REPORT);
            
            App.RuntimeConfig.VerifyList.Add(vm.Alert.Id);
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);
        }
    }

    private void lblVerifyDispute_OnClicked(object sender, EventArgs e)
    {
        // Shows an explanatory message only and changes no state.
        MessageBox.Show(AppResources.DRIVERS_ALERT_VERIFY_DISPUTE_MSG, "");
    }
}
