/*
 * Handles the main page's events for saved pins, pin groups, pin backup and restore, account and
 * subscription actions, the update interval and the price display filters. Most handlers change
 * the shared view model vm or App.Config and then persist with App.Config.SavePins or
 * App.Config.SavePriceFilter. Map markers in map.Pins are kept in step with vm.Pins by matching
 * exact latitude and longitude. Premium-only actions first restore purchases through
 * PurchaseHelper, then run CheckPurchaseAndSavePurchaseBags, then read App.Config.IsPremium again,
 * and fall back to BuyOrRestoreDialog. Switches in list rows get their Toggled handlers wired when
 * their binding context changes, and several handlers ignore events until the page's loaded flag
 * is set.
 */
using Maui.GoogleMaps;
using Plugin.InAppBilling;
using SolsaTo.Data;
using SolsaTo.Helpers;
using SolsaTo.Resx;
using SolsaTo.ViewModels;
using SolsaTo.Views;

using Color = Microsoft.Maui.Graphics.Color;
using IOTimer = System.Timers.Timer;

namespace SolsaTo;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Offers buy or restore when a premium-only feature is used, and hands the choice to the same
    /// handlers the settings buttons use.
    /// </summary>
    private async Task BuyOrRestoreDialog()
    {
        var result = await DisplayActionSheet(AppResources.TEXT_PREM_ONLY, AppResources.TEXT_CANCEL, null, AppResources.PURCHASE_BTN_BUY, AppResources.SETTINGS_BTN_RESOTRE_PURCHASE);

        // A dismissed sheet returns nothing and ends here; picking Cancel returns its own text,
        // which matches neither branch below, so nothing happens either.
        if (result.IsNullOrEmpty()) return;

        if (result.SafeEquals(AppResources.PURCHASE_BTN_BUY))
        {
            // Null sender and args are passed because the purchase and restore handlers do not
            // depend on them to pick their action.
            BtnPurchase_Clicked(null, null);
        }
        else if (result.SafeEquals(AppResources.SETTINGS_BTN_RESOTRE_PURCHASE))
        {
            btnRestorePurchase_Clicked(null, null);
        }
    }

    /// <summary>
    /// Applies a group switch to every pin whose Group matches the group name, checking the
    /// always-refresh limit after each pin is changed.
    /// </summary>
    async void group_toggled(object sender, ToggledEventArgs e)
    {
        if (sender == null || !loaded) return;

        var group = (sender as Switch).BindingContext as PinGroup;
        if (group == null) return;
        foreach (var pin in vm.Pins)
        {
            if (pin.Group.SafeEquals(group.Name))
            {
                pin.AlwaysRefresh = group.IsChecked;
                // The count includes the pin just changed. For example, with a limit of 5 and five
                // pins already on, turning on a sixth pin gives 6 > 5, so that pin and the group
                // switch are turned back off.
                var cnt = vm.Pins.Count(x => x.AlwaysRefresh);
                if (App.Config.IsPremium)
                {
                    if (cnt > AppConfig.max_always_refresh_pins_allowed)
                    {
                        pin.AlwaysRefresh = false;
                        group.IsChecked = false;
                        await MessageBox.Toast(AppResources.MSG_EXCEED_ALWAYS_REFRESH);
                        // Stops at the first pin over the limit. Pins in the group that were
                        // turned on before it keep their new value.
                        break;
                    }
                }
                else if (cnt > AppConfig.max_always_refresh_pins_allowed_free)
                {
                    pin.AlwaysRefresh = false;
                    group.IsChecked = false;
                    await MessageBox.Toast(AppResources.MSG_EXCEED_ALWAYS_REFRESH);
                    break;
                }
            }
        }
        // Saves whether or not the limit was hit, so pins turned on before the break are stored as
        // on.
        App.Config.SavePins();
    }
    async void groupNameClicked(object sender, EventArgs e)
    {
        if (sender == null || !loaded) return;

        var label = sender as CustomLabel;
        var grp = label.BindingContext as PinGroup;

        if (grp == null) return;

        var oldname = grp.Name;
        // The current name is shown as the placeholder. An empty answer or a cancel leaves the
        // group and its pins unchanged.
        var result = await MessageBox.Prompt(title: string.Empty, message: AppResources.SAVE_LOC_REGROUP_MSG, inputType: Acr.UserDialogs.InputType.Name, placeholder: grp.Name);
        if (result.IsNullOrEmpty()) return;
        grp.Name = result;
        // Pins are matched on the old name, which was captured before grp.Name was overwritten.
        // Without that capture no pin would match.
        foreach (var pin in vm.Pins.Where(x => x.Group == oldname))
        {
            pin.Group = grp.Name;
        }
        App.Config.SavePins();
        vm.RefreshGroup();
    }
    async void RenamePin(object sender, EventArgs e)
    {
        try
        {


            var itemSelected = (MenuItem)sender;
            var pin = (SavedPin)itemSelected.CommandParameter;
            if (pin.IsMyLocation()) return;
            // The map marker is found by exact equality of both coordinates, so it must carry the
            // same double values as the saved pin.
            var mapPin = map.Pins.FirstOrDefault(x => x.Position.Latitude == pin.Latitude && x.Position.Longitude == pin.Longitude);
            var result = await EditPinPopup.EditPin(mapPin);
            // Only the delete outcome is handled on this page: the marker is removed from the map.
            // Other outcomes leave map.Pins unchanged.
            if (result.IsOk)
            {
                if (result.Mode == EditMode.Delete)
                {
                    map.Pins.Remove(mapPin);
                }
            }

        }
        catch (Exception ex)
        {

            vm.ErrorHandling(ex, "save pin err:");
        }
    }
    /// <summary>
    /// Runs the same steps as RenamePin: it looks up the marker by coordinates, opens the pin
    /// editor, and removes the marker if the editor returns delete mode.
    /// </summary>
    async void RenameGroup(object sender, EventArgs e)
    {
        try
        {
            var itemSelected = (MenuItem)sender;
            var pin = (SavedPin)itemSelected.CommandParameter; if (pin.IsMyLocation()) return;
            var mapPin = map.Pins.FirstOrDefault(x => x.Position.Latitude == pin.Latitude && x.Position.Longitude == pin.Longitude);
            var result = await EditPinPopup.EditPin(mapPin);
            if (result.IsOk)
            {
                if (result.Mode == EditMode.Delete)
                {
                    map.Pins.Remove(mapPin);
                }
            }

        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex, "save pin err:");
        }
    }
    /// <summary>
    /// Asks for confirmation with the pin's name in the message. The current-location pin cannot be
    /// deleted.
    /// </summary>
    public async void DeletePin(object sender, EventArgs e)
    {
        try
        {
            var itemSelected = (MenuItem)sender;
            var pin = (SavedPin)itemSelected.CommandParameter; if (pin.IsMyLocation()) return;
            var answer = await this.DisplayAlert(AppResources.TITLE_DELETE, string.Format(AppResources.MSG_DELETE_CONFIRM, pin.Name), AppResources.TEXT_YES, AppResources.TEXT_NO);
            if (answer)
            {
                // The pin is removed from the view model first and then from the map, and the map
                // step is skipped if no marker has the same coordinates.
                vm.RemovePin(pin);
                var mapPin = map.Pins.FirstOrDefault(x => x.Position.Latitude == pin.Latitude && x.Position.Longitude == pin.Longitude);
               
                if (mapPin != null)
                    map.Pins.Remove(mapPin);
            }
            // Groups are refreshed even when the user answers no.
            vm.RefreshGroup();
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex, "remove pin err:");
        }
    }
 
    /// <summary>
    /// Used by list rows to attach the always-refresh handler when a row's binding context is set.
    /// </summary>
    void Togg_always_refresh_BindingContextChanged(object sender, EventArgs e)
    {
        try
        {
            if (sender == null) return;


            if (sender is Switch)
            {
                // A reused row gets a new binding context: the handler is added once.
                (sender as Switch).Toggled -= list_alwaysrefreshFilterChecked;
                (sender as Switch).Toggled += list_alwaysrefreshFilterChecked;
            }
            else
                 (sender as Switch).Toggled -= list_alwaysrefreshFilterChecked;
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);


        }

    }
    /// <summary>
    /// Enforces the always-refresh limit when a single pin's switch is toggled, and saves only when
    /// the pin stays within the limit.
    /// </summary>
    void list_alwaysrefreshFilterChecked(object sender, ToggledEventArgs e)
    {
        try
        {
            if(sender==null)return;

           var btn =  (Switch) sender;
            if (btn.BindingContext == null) return;
            var pin = (SavedPin)btn.BindingContext;
            if (pin == null)
                return;

            // The current-location pin is always kept on always-refresh and returns before saving,
            // so it never counts against a toggle.
            if (pin.IsMyLocation())
            {
                pin.AlwaysRefresh = true;
                return;
            }

            // Counts every pin with AlwaysRefresh set, including this one. Premium users are
            // checked against max_always_refresh_pins_allowed and free users against
            // max_always_refresh_pins_allowed_free.
            var cnt = vm.Pins.Count(x => x.AlwaysRefresh);

            if (App.Config.IsPremium)
            {
                if (cnt > AppConfig.max_always_refresh_pins_allowed)
                {
                    pin.AlwaysRefresh = false;
                    MessageBox.Toast(AppResources.MSG_EXCEED_ALWAYS_REFRESH);
                    return;
                }
            }
            else if ( cnt > AppConfig.max_always_refresh_pins_allowed_free)
            {
                pin.AlwaysRefresh = false;
                MessageBox.Toast(AppResources.MSG_EXCEED_ALWAYS_REFRESH);
                return;
            }
            // Reached only when the count is within the limit. A rejected toggle is reverted in
            // memory and not saved.
            App.Config.SavePins();
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);


        }
    }
    void list_price_index_changed(object sender, EventArgs e)
    {
        // Events raised while the page is still loading and binding the list are ignored, so the
        // initial bind does not write the pins.
        if (!loaded) return;
        App.Config.SavePins();
    }

    async void BtnClearPin_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Clears every group and every pin except the current-location pin, after a
            // confirmation.
            if (await this.DisplayAlert(AppResources.TITLE_DELETE, AppResources.LIST_CLEAR_CONFIRM, AppResources.TEXT_YES, AppResources.TEXT_NO))
            {
                App.Config.Groups.Clear();
                // Walks backwards so RemoveAt does not shift pins that are still to be checked.
                // For pins [A, Me, B], i=2 removes B, i=1 keeps Me and i=0 removes A.
                for (int i = App.Config.Pins.Count - 1; i >= 0; i--)
                {
                    if (!App.Config.Pins[i].IsMyLocation())
                        App.Config.Pins.RemoveAt(i);
                }
                App.Config.SavePins();
                var myloc = App.Config.Pins.FirstOrDefault(x => x.IsMyLocation());
                // The map is cleared completely and then gets the current-location marker back if
                // one is still saved.
                map.Pins.Clear();
                if (myloc != null)
                    map.Pins.Add(myloc.ToGooglePin());
            }
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);


        }
    }
    /// <summary>
    /// Uploads the current pins as a server-side backup. This needs premium, and non-premium users
    /// get one purchase re-check before being sent to the buy-or-restore sheet.
    /// </summary>
    async void BtnBackup_Clicked(object sender, EventArgs e)
    {
        try
        {
            vm.IsBusy = true;
            var helper = new PurchaseHelper();
            var api = new DriverAPI();
            List<InAppBillingPurchase> purchases = null;
            if (!App.Config.IsPremium)
            {
                // Restoring without confirmation lets a purchase made elsewhere set
                // App.Config.IsPremium before the check on the next line.
                purchases = await helper.RestorePurchase(false);
                await helper.CheckPurchaseAndSavePurchaseBags(purchases);
                if (!App.Config.IsPremium)
                {
                    await BuyOrRestoreDialog();
                    return;
                }
            }
            // The backup records the premium flag, the user id, the user name as email, and the
            // view model's pin list.
            var config = new DriverConfig();
            config.IsPremium = App.Config.IsPremium;
            config.RiderId = App.Config.UserId;
            config.Email = App.Config.UserName;
            config.Pins = vm.Pins;
            await api.UploadConfig(config);
            MessageBox.Show(AppResources.LIST_EXPORT_DONE);
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);


        }
        finally
        {
            vm.IsBusy = false;
        }
    }
    /// <summary>
    /// Merges a server backup into the current pins. It uses the same premium gate as the backup,
    /// and it never removes existing pins.
    /// </summary>
    async void BtnRestore_Clicked(object sender, EventArgs e)
    {
        try
        {
            vm.IsBusy = true;
            var helper = new PurchaseHelper();
            var api = new DriverAPI();
            List<InAppBillingPurchase> purchases = null;
            if (!App.Config.IsPremium)
            {
                purchases = await helper.RestorePurchase(false);
                await helper.CheckPurchaseAndSavePurchaseBags(purchases);
                if (!App.Config.IsPremium)
                {
                    await BuyOrRestoreDialog();
                    return;
                }
            }
            DriverConfig config;

            try
            {
                // Any error while fetching the backup is reported as an empty backup, not passed
                // to the general error handler.
                config = await api.GetDriverConfig(App.Config.UserId);
            }
            catch (Exception)
            {


                MessageBox.Show(AppResources.LIST_BACKUP_EMPTY);
                return;

            }
            var pins = config.Pins;
            if (pins == null || pins.Count == 0)
            {

                MessageBox.Show(AppResources.LIST_IMPORT_ERR_INVALID);
                return;
            }

            // Saved current-location entries are skipped, so the device's own location pin is
            // never replaced.
            foreach (var pin in pins)
            {
                if (pin.IsMyLocation()) continue;
                // Skips invalid or duplicate pins. For example, a pin at latitude 95 or longitude
                // 0 is dropped, and so is one whose name matches an existing pin. Names are
                // compared with SafeEquals.
                if (pin.Name.IsNullOrWhiteSpace()
                        || pin.Latitude == 0
                        || pin.Longitude == 0
                        || pin.Latitude < -90 || pin.Latitude > 90
                        || pin.Longitude < -180 || pin.Longitude > 180
                        || vm.Pins.FirstOrDefault(x => x.Name.SafeEquals(pin.Name)) != null)
                { continue; }

                var mapPin = pin.ToGooglePin();
                // A marker is added to the map only when the view model accepts the pin, so the
                // map does not show pins that AddPin rejected.
                if (vm.AddPin(mapPin, pin.Group))
                    map.Pins.Add(mapPin);
            }
            vm.RefreshGroup();

            MessageBox.Show(AppResources.LIST_IMPORT_DONE);
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);


        }
        finally
        {
            vm.IsBusy = false;
        }
    }


    void LblInfoApiCount_OnClicked(object sender, EventArgs e)
    {
        MessageBox.Show(AppResources.API_USAGE_MSG, AppResources.API_USAGE);
    }

    /// <summary>
    /// Confirms logout, then asks separately whether pins should be cleared, and passes that answer
    /// to vm.Logout.
    /// </summary>
    async void BtnLogout_Clicked(object sender, EventArgs e)
    {
        if (await this.DisplayAlert(AppResources.LOGOUT_TITLE, AppResources.LOGOUT_MSG_CONFIRM, AppResources.TEXT_YES, AppResources.TEXT_CANCEL))
        {
            try
            {
                bool clear = false;
                if (await this.DisplayAlert(AppResources.LOGOUT_TITLE, AppResources.LOGOUT_MSG_CLEAR_PIN, AppResources.TEXT_YES, AppResources.TEXT_NO))
                {
                    clear = true;
                }
                else
                {
                    clear = false;
                }
                await MessageBox.Toast(AppResources.LOGOUT_MSG);
                // The user name and ghost flag are reset before the view model logs out.
                App.Config.UserName = "";
                App.RuntimeConfig.IsGhost = false;
                vm.Logout(clear);

            }
            catch (Exception ex)
            {
                vm.SilentErrorHandling(ex);

            }
        }




    }
    /// <summary>
    /// Resets the same login state as logout, but without confirmation, and replaces the app's main
    /// page with a new login page.
    /// </summary>
    void BtnRefreshToken_Clicked(object sender, EventArgs e)
    {
        try
        {
            App.Config.UserName = "";
            App.RuntimeConfig.IsGhost = false;
            Application.Current.MainPage = new Views.LoginPage();

        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }



    }



    /// <summary>
    /// Builds a non-bottom-sheet action sheet. The 1- and 2-minute intervals are premium-only, and
    /// the 3- and 5-minute ones are open to everyone.
    /// </summary>
    private void btnUpdateInterval_Clicked(object sender, EventArgs e)
    {
        var config = new Acr.UserDialogs.ActionSheetConfig()
            .SetTitle(AppResources.SETTINGS_UPDATE_INTERVAL_LABEL)
            .SetUseBottomSheet(false);

        config.Add(AppResources.SETTINGS_UPDATE_INTERVAL_OPT_1MIN, () =>
        {
            if (!App.Config.IsPremium)
            {
                MessageBox.Show(AppResources.TEXT_PREM_ONLY);
                return;
            }
            // The button text is updated only after the premium check passes, so a refused choice
            // leaves the label and MyUpdateInterval unchanged.
            btnUpdateInterval.Text = $"{AppResources.SETTINGS_UPDATE_INTERVAL_LABEL}: {AppResources.SETTINGS_UPDATE_INTERVAL_OPT_1MIN}";
            App.Config.MyUpdateInterval = 1;
        });
        config.Add(AppResources.SETTINGS_UPDATE_INTERVAL_OPT_2MIN, () =>
        {
            if (!App.Config.IsPremium)
            {
                MessageBox.Show(AppResources.TEXT_PREM_ONLY);
                return;
            }
            btnUpdateInterval.Text = $"{AppResources.SETTINGS_UPDATE_INTERVAL_LABEL}: {AppResources.SETTINGS_UPDATE_INTERVAL_OPT_2MIN}";
            App.Config.MyUpdateInterval = 2;
        });
        config.Add(AppResources.SETTINGS_UPDATE_INTERVAL_OPT_3MIN, () =>
        {
            btnUpdateInterval.Text = $"{AppResources.SETTINGS_UPDATE_INTERVAL_LABEL}: {AppResources.SETTINGS_UPDATE_INTERVAL_OPT_3MIN}";
            App.Config.MyUpdateInterval = 3;
        });
        config.Add(AppResources.SETTINGS_UPDATE_INTERVAL_OPT_5MIN, () =>
        {
            btnUpdateInterval.Text = $"{AppResources.SETTINGS_UPDATE_INTERVAL_LABEL}: {AppResources.SETTINGS_UPDATE_INTERVAL_OPT_5MIN}";
            App.Config.MyUpdateInterval = 5;
        });

        config.SetCancel(AppResources.TEXT_CANCEL);
        // The sheet is shown without waiting, and each option's action runs when the user picks
        // it.
        Acr.UserDialogs.UserDialogs.Instance.ActionSheet(config);
    }
    private void BtnPurchase_Clicked(object sender, EventArgs e)
    {
        try
        {
            Views.PurchasePage.ShowPurchase();
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);


        }
    }
    /// <summary>
    /// Opens the store's subscription management page for the device platform: iOS gets the App
    /// Store page and every other platform gets the Play Store page.
    /// </summary>
    private void BtnCancel_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {

                Launcher.OpenAsync(new Uri("https://apps.apple.com/account/subscriptions"));
            }
            else
            {
                Launcher.OpenAsync(new Uri("https://play.google.com/store/account/subscriptions"));
            }


        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);


        }
    }
    /// <summary>
    /// Opens the platform's help article on cancelling a subscription, picked the same way as in
    /// BtnCancel_Clicked.
    /// </summary>
    private async void CancelInfo_Clicked(object sender, EventArgs e)
    {
        try
        {
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {

                await Launcher.OpenAsync(new Uri("https://support.apple.com/en-hk/HT202039"));
            }
            else
            {
                await Launcher.OpenAsync(new Uri("https://support.google.com/googleplay/answer/7018481?hl=en&co=GENIE.Platform%3DAndroid"));

            }
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);


        }
    }
    private async void btnRestorePurchase_Clicked(object sender, EventArgs e)
    {
        try
        {
            var helper = new PurchaseHelper();
            var purchases = await helper.RestorePurchase(false);
            // The check time is recorded as soon as the restore call returns, before premium
            // status is evaluated.
            App.Config.LastPremiumCheckTime = DateTime.Now;
            await helper.CheckPurchaseAndSavePurchaseBags(purchases);
            if (!App.Config.IsPremium)
            {

                // If the restore did not grant premium, the user is offered a purchase.
                if (await this.DisplayAlert(AppResources.BUY_TITLE, AppResources.BUY_CONFIRM, AppResources.TEXT_YES, AppResources.TEXT_NO))
                {
                    BtnPurchase_Clicked(sender, e);
                }
            }
            else
            {

                await MessageBox.Toast(AppResources.BUY_RESTORE_COMPLETED);
            }
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);
        }
        finally
        {
            // License info is refreshed on success, on refusal and after an error.
            vm.RefreshLicenseInfo();
        }



    }

    /// <summary>
    /// Shows the base-price explanation and then opens an external article in the browser.
    /// </summary>
    private async void baseprice_explained(object sender, EventArgs e)
    {
        try
        {
            MessageBox.Show(AppResources.SETTINGS_BASEPRICE_INFO);
            await Launcher.OpenAsync(new Uri("https://www.driver-blog.example/post/Solsato-requires-input-new-minimum-fare-of-a-trip-to-work-perperly.aspx"));
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);


        }

    }

    private async void quote_base_price_clicked(object sender, EventArgs e)
    {
        try
        {
            // When the picker has items but nothing is selected, the first item is used so a quote
            // can still be made.
            if (picBasePriceLoc.Items.Count > 0 && picBasePriceLoc.SelectedIndex == -1)
            {
                picBasePriceLoc.SelectedIndex = 0;
            }
            await MessageBox.Toast(AppResources.SETTINGS_BASEPRICE_QUOTE_WARNING);

            var pin = picBasePriceLoc.SelectedItem as SavedPin;
            if (pin == null) return;

            double lat = pin.Latitude, lng = pin.Longitude;
            // The current-location pin uses a fresh device position, not its stored coordinates.
            if (pin.IsMyLocation())
            {
                var position = await vm.GetMyPosition();
                lat = position.Latitude;
                lng = position.Longitude;
            }
            vm.QuoteBasePrice(lat, lng);
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);


        }
    }

    private void btnSaveBasePrice_Clicked(object sender, EventArgs e)
    {
        try
        {
            App.Config.SavePriceFilter();
            MessageBox.Show(AppResources.SETTINGS_BASEPRICE_Save_Msg);
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);


        }
    }

    /// <summary>
    /// Copies a quoted value into base price slot 1 through the view model, then shows a one-second
    /// reminder. Errors are dropped without a message. Slots 2 to 4 follow the same pattern.
    /// </summary>
    private async void copy_base_price1(object sender, EventArgs e)
    {
        try
        {
            vm.CopyBasePriceFromQuote();
            await MessageBox.Toast(AppResources.SETTINGS_BASEPRICE_COPY_REMINDER, 1);
        }
        catch (Exception)
        {

        }
    }

    private async void copy_base_price2(object sender, EventArgs e)
    {
        try
        {
            vm.CopyBasePrice2FromQuote();
            await MessageBox.Toast(AppResources.SETTINGS_BASEPRICE_COPY_REMINDER, 1);
        }
        catch (Exception)
        {

        }
    }

    private async void copy_base_price3(object sender, EventArgs e)
    {
        try
        {
            vm.CopyBasePrice3FromQuote();
            await MessageBox.Toast(AppResources.SETTINGS_BASEPRICE_COPY_REMINDER, 1);
        }
        catch (Exception)
        {

        }
    }

    private async void copy_base_price4(object sender, EventArgs e)
    {
        try
        {
            vm.CopyBasePrice4FromQuote();
            await MessageBox.Toast(AppResources.SETTINGS_BASEPRICE_COPY_REMINDER, 1);
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// Sets the one-letter initial for a price display option from the row's context menu.
    /// </summary>
    private async void RenameInitlal(object sender, EventArgs e)
    {
        try
        {
            var itemSelected = (MenuItem)sender;
            var pdo = (PriceDisplayOption)itemSelected.CommandParameter;
            // The prompt cannot be cancelled, and the loop repeats until the first character is an
            // English letter, so only a valid initial is ever saved.
            var result = await MessageBox.Prompt(AppResources.EDIT_INITIAL_TITLE, AppResources.EDIT_INTIAL_TEXT, inputType: Acr.UserDialogs.InputType.Name, maxLength: 1, cancel: false);
            while (result.IsNullOrWhiteSpace() || !result[0].IsEnglishLetter())
            {
                result = await MessageBox.Prompt(AppResources.EDIT_INITIAL_TITLE, AppResources.EDIT_INITIAL_ERR_LETTER, inputType: Acr.UserDialogs.InputType.Name, maxLength: 1, cancel: false);
            }
            pdo.Initial = result;
            App.Config.SavePriceFilter();
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);


        }
    }

    void Togg_list_check_BindingContextChanged(object sender, EventArgs e)
    {
        if (sender is Switch)
        {
            // A reused row gets a new binding context: the handler is added once.
            (sender as Switch).Toggled -= listFilterChecked;
            (sender as Switch).Toggled += listFilterChecked;
        }
        else
            (sender as Switch).Toggled -= listFilterChecked;
    }
    void listFilterChecked(object sender, ToggledEventArgs e)
    {
        // Ignores toggles before the page loads, while the view model is setting up price filters,
        // and while the app is in the background. These are the cases where the switch moves
        // without user input.
        if (!loaded || vm.InitPriceFilter || App.InBackground) return;
        App.Config.SavePriceFilter();

    }
    void Switch_BindingContextChanged(object sender, EventArgs e)
    {
        if (sender is Switch)
        {
            // A reused row gets a new binding context: the handler is added once.
            (sender as Switch).Toggled -= mapFilterChecked;
            (sender as Switch).Toggled += mapFilterChecked;
        }
        else
            (sender as Switch).Toggled -= mapFilterChecked;
    }
    /// <summary>
    /// Saves price filter changes from the map column. Turning an option on for the map forces the
    /// user to enter an initial first.
    /// </summary>
    async void mapFilterChecked(object sender, ToggledEventArgs e)
    {
        if (!loaded || vm.InitPriceFilter || App.InBackground) return;
        try
        {
            var checkbox = (sender as Switch).BindingContext as PriceDisplayOption;

            // An initial is required only when the option is switched on and has none yet.
            // Switching it off, or an option that already has an initial, goes straight to saving.
            if (checkbox.IsCheckedMap && checkbox.Initial.IsNullOrWhiteSpace())
            {
                var result = await MessageBox.Prompt(AppResources.EDIT_INITIAL_TITLE, AppResources.EDIT_INTIAL_TEXT_MAP, inputType: Acr.UserDialogs.InputType.Name, maxLength: 1, cancel: false);
                while (result.IsNullOrWhiteSpace() || !result[0].IsEnglishLetter())
                {
                    result = await MessageBox.Prompt(AppResources.EDIT_INITIAL_TITLE, AppResources.EDIT_INITIAL_ERR_LETTER, inputType: Acr.UserDialogs.InputType.Name, maxLength: 1, cancel: false);
                }
                checkbox.Initial = result;
            }
            App.Config.SavePriceFilter();
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);


        }






    }

    /// <summary>
    /// Wires the notification filter's toggle handler to reused row switches, in the same way as
    /// the other list switches.
    /// </summary>
    void Togg_notification_check_BindingContextChanged(object sender, EventArgs e)
    {

        if (sender is Switch)
        {
            // A reused row gets a new binding context: the handler is added once.
            (sender as Switch).Toggled -= notificationFilterChecked;
            (sender as Switch).Toggled += notificationFilterChecked;
        }
        else
            (sender as Switch).Toggled -= notificationFilterChecked;
    }
}
