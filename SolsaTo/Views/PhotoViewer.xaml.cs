/*
 * Full screen is entered when the page appears and left when it disappears. In between, the
 * attachment is fetched by event id. Disappearing also completes PopupDismissedTask, so a caller
 * awaiting it resumes once the page is gone.
 */
using SolsaTo.DependencyServices;
using SolsaTo.Helpers;

namespace SolsaTo.Views;

/// <summary>
/// Shows a road event's attachment full screen; a tap closes it.
/// </summary>
public partial class PhotoViewer : ContentPage
{
    readonly string eventId;
    readonly TaskCompletionSource<bool> closed = new TaskCompletionSource<bool>();

    public Task<bool> PopupDismissedTask => closed.Task;

    public PhotoViewer(string eventId)
    {
        InitializeComponent();
        this.eventId = eventId;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        DependencyService.Get<IFullScreen>().EnterFullScreen();
        try
        {
            var stream = await new DriverAPI().GetEventAttachment(eventId);
            if (stream != null)
            {
                var bytes = stream.ToByteArray();
                // The bytes are copied out once, so each call of the stream factory gets a new
                // MemoryStream at position zero.
                photo.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
            }
        }
        catch (Exception ex)
        {
            Utils.TrackError(ex);
        }
        finally
        {
            loading.IsRunning = false;
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        DependencyService.Get<IFullScreen>().ExitFullScreen();
        // TrySetResult rather than SetResult, so a second disappearance doesn't throw.
        closed.TrySetResult(true);
    }

    async void Photo_Tapped(object sender, TappedEventArgs e)
    {
        await Navigation.PopAsync();
    }
}
