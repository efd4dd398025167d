/*
 * View model for a screen that either reports a new road event or shows an existing one. The
 * constructor that takes coordinates starts a blank ReportingEvent at that point. The constructor
 * that takes an event copies its type, time, description and vote counts into bindable properties,
 * and builds an image loaded from DriverAPI when the event has an attachment. Both constructors
 * start a reverse geocode without awaiting it; the result fills Address and is cached by
 * coordinate string in App.RuntimeConfig.Addresses. SaveNew sends the edited report, while Verify
 * and Dispute post a vote and then reload the event's counts; all three hold IsBusy while running.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using SolsaTo.Data;
using SolsaTo.Resx;
using Maui.GoogleMaps;
using SolsaTo.Helpers;
using System.IO;
using CommunityToolkit.Maui;
using System.Collections.Generic;

namespace SolsaTo.ViewModels
{
    public class ReportEventViewModel : BaseViewModel
    {
        private string address;
        public string Address
        {
            get { return address; }
            set { SetProperty(ref address, value); }
        }

        /// <summary>
        /// Checks the shared address cache first and only calls the Google Maps geocoder on a miss.
        /// The first returned address is cached only when it is non-empty, so an empty result is
        /// looked up again next time. Errors go to SilentErrorHandling rather than to the caller,
        /// because both constructors start this without awaiting it.
        /// </summary>
        private async Task ReverseGeocodeLocationAsync(double lat, double lon)
        {
            try
            {
                // The key uses the doubles' default string form, so coordinates hit the cache only
                // when they format identically.
                string key = $"{lat},{lon}";
                if (App.RuntimeConfig.Addresses.ContainsKey(key))
                {
                    Address = App.RuntimeConfig.Addresses[key];
                    return;
                }

                // Using Google Maps GeoCode service
                var geocoder = new Maui.GoogleMaps.Geocoder();
                IEnumerable<String> possibleAddresses = await geocoder.GetAddressesForPositionAsync(new Maui.GoogleMaps.Position(lat, lon));
                // FirstOrDefault yields null when the geocoder returns no addresses, which leaves
                // Address null.
                Address = possibleAddresses.FirstOrDefault();
                if (!ExtensionMethods.IsNullOrEmpty(Address))
                    App.RuntimeConfig.Addresses.Add(key, Address);
            }
            catch (Exception ex)
            {
                SilentErrorHandling(ex);
            }
        }

        /// <summary>
        /// The coordinate constructor sets New and the event constructor sets View; nothing else
        /// assigns mode.
        /// </summary>
        public enum Mode
        { New, View }

        private Mode mode;
        public Mode EditMode => mode;


        public ReportEventViewModel(double lat, double lon)
        {
            mode = Mode.New;
            Title = AppResources.DRIVERS_BTN_REPORT;
            Alert = new ReportingEvent();
            Alert.Latitude = lat;
            Alert.Longitude = lon;

            // Discarded rather than awaited, so Address arrives later through its change
            // notification.
            _ = this.ReverseGeocodeLocationAsync(lat, lon);
        }

        private ReportingEvent alert;
        public ReportingEvent Alert
        {
            get { return alert; }
            set { SetProperty(ref alert, value); }
        }

        /// <summary>
        /// Set by the caller before SaveNew, which passes it to api.Report along with Alert.
        /// </summary>
        public Stream AttachmentStream { get; set; }

        private string type;

        /// <summary>
        /// SaveNew copies this string into Alert.Type.
        /// </summary>
        public string EditType
        {
            get { return type; }
            set { SetProperty(ref type, value); }
        }

        private bool isTicket;
        public bool IsTicket
        {
            get { return isTicket; }
            set { SetProperty(ref isTicket, value); }
        }
        private bool isRoadblock;
        public bool IsRoadblock
        {
            get { return isRoadblock; }
            set { SetProperty(ref isRoadblock, value); }
        }
        private bool isRoadworks;
        public bool IsRoadworks
        {
            get { return isRoadworks; }
            set { SetProperty(ref isRoadworks, value); }
        }

        private bool isAccident;
        public bool IsAccident
        {
            get { return isAccident; }
            set { SetProperty(ref isAccident, value); }
        }

        private string reportedAt;
        public string ReportedAt
        {
            get { return reportedAt; }
            set { SetProperty(ref reportedAt, value); }
        }
        private string desc;

        public string EditDescription
        {
            get { return desc; }
            set { SetProperty(ref desc, value); }
        }

        private int verifyCount;
        public int VerifyCount
        {
            get { return verifyCount; }
            set { SetProperty(ref verifyCount, value); }
        }

        private int disputeCount;
        public int DisputeCount
        {
            get { return disputeCount; }
            set { SetProperty(ref disputeCount, value); }
        }

        /// <summary>
        /// The event constructor picks 550 when there is an attachment and 400 otherwise.
        /// </summary>
        private int viewHeight;


        public int ViewerHeight
        {
            get { return viewHeight; }
            set { SetProperty(ref viewHeight, value); }
        }
        private ImageSource source;

        /// <summary>
        /// There is no setter, so the constructor raises the AttachmentImage change itself after
        /// assigning source.
        /// </summary>
        public ImageSource AttachmentImage
        {
            get { return source; }
        }

        public ReportEventViewModel(ReportingEvent evnt)
        {
            mode = Mode.View;
            alert = evnt;

            this.IsRoadblock = false;
            this.IsRoadworks = false;
            this.IsTicket = false;
            this.IsAccident = false;

            // Matching is exact. "Construction" sets IsRoadworks, and any other type leaves all
            // four flags false and Title unchanged.
            switch (alert.Type)
            {
                case "Roadblock":
                    Title = AppResources.DRIVERS_ALERT_TYPE_RB;
                    this.IsRoadblock = true;
                    break;
                case "Construction":
                    Title = AppResources.DRIVERS_ALERT_TYPE_RW;
                    this.IsRoadworks = true;
                    break;
                case "Ticket":
                    Title = AppResources.DRIVERS_ALERT_TYPE_TICKET;
                    this.IsTicket = true;
                    break;
                case "Accident":
                    this.IsAccident = true;
                    Title = AppResources.DRIVERS_ALERT_TYPE_ACCT;
                    break;
            }

            ReportedAt = alert.Time.FromUTC().ToRelativeTime();
            EditDescription = alert.Description;
            this.VerifyCount = alert.Verify;
            this.DisputeCount = alert.Dispute;


            if (alert.HasAttachment)
            {
                ViewerHeight = 550;
                var api = new DriverAPI();
                // The lambda runs only when the image is actually loaded, so the attachment is
                // downloaded then and waited on synchronously through Result.
                this.source = ImageSource.FromStream(() => { return api.GetEventAttachment(alert.Id).Result; });
                OnPropertyChanged("AttachmentImage");
            }
            else
            {
                viewHeight = 400;
            }

            _ = this.ReverseGeocodeLocationAsync(alert.Latitude, alert.Longitude);
        }


        /// <summary>
        /// Copies EditType and EditDescription into Alert before sending, so they must be set
        /// first. Returns true on success; exceptions reach the caller, and IsBusy is cleared in
        /// finally either way.
        /// </summary>
        public async Task<bool> SaveNew()
        {
            try
            {
                IsBusy = true;
                DriverAPI api = new DriverAPI();
                Alert.Type = this.EditType;
                Alert.Description = this.EditDescription;
                await api.Report(Alert, AttachmentStream);
                return true;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                IsBusy = false;
            }
        }


        public async Task Verify()
        {
            try
            {
                IsBusy = true;
                DriverAPI api = new DriverAPI();
                // After the vote, the event is fetched again so both counts match the server,
                // including votes cast since the screen opened.
                await api.VerifyEvent(Alert.Id);
                var result = await api.GetEventAsync(Alert.Id);
                // Alert and the bound count properties are both updated, so the model and the UI
                // stay in step.
                this.Alert.Verify = result.Verify;
                this.VerifyCount = result.Verify;
                this.Alert.Dispute = result.Dispute;
                this.DisputeCount = result.Dispute;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                IsBusy = false;
            }
        }


        /// <summary>
        /// Same sequence as Verify, but records a dispute; both counts are still refreshed from the
        /// reloaded event.
        /// </summary>
        public async Task Dispute()
        {
            try
            {
                IsBusy = true;
                DriverAPI api = new DriverAPI();
                await api.DisputeEvent(Alert.Id);
                var result = await api.GetEventAsync(Alert.Id);
                this.Alert.Verify = result.Verify;
                this.VerifyCount = result.Verify;
                this.Alert.Dispute = result.Dispute;
                this.DisputeCount = result.Dispute;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
