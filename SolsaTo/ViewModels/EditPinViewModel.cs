/*
 * Holds the state for adding or editing one map pin and links a Maui.GoogleMaps Pin to its
 * SavedPin entry in App.Config.Pins. Each lookup finds the saved entry by exact equality of
 * latitude and longitude, so a pin only matches while its position is unchanged. Save copies the
 * edited name and group into that entry and persists, or adds a new entry through AddPin when none
 * matches. RemovePin deletes and persists. Constructor errors are logged silently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Maui.GoogleMaps;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using SolsaTo.Resx;
using SolsaTo.Data;

namespace SolsaTo.ViewModels
{
    public class EditPinViewModel : BaseViewModel
    {
        /// <summary>
        /// Edit when built from an existing Pin, New when built from a bare position.
        /// </summary>
        public EditMode Mode { get; private set; }

        public EditPinViewModel(Pin pin) : base()
        {
            try
            {
                Mode = EditMode.Edit;
                this.Pin = pin;
                Title = AppResources.SAVE_LOC_TITLE_EDIT; // "Edit Pin";
                EditName = pin.Label;

                // With no saved entry at these coordinates, EditGroup stays empty.
                SavedPin savedPin = App.Config.Pins.FirstOrDefault(x => x.Latitude == Pin.Position.Latitude && x.Longitude == Pin.Position.Longitude);
                if (savedPin != null)
                {
                    EditGroup = savedPin.Group;
                }
            }
            catch (Exception ex) { this.SilentErrorHandling(ex); }
        }

        public EditPinViewModel(Position p) : base()
        {
            try
            {
                Mode = EditMode.New;
                Title = AppResources.SAVE_LOC_TITLE_ADD; //"Add Pin";
                Pin = new Pin();
                Pin.Position = p;
                Pin.Address = "";
                Pin.Type = PinType.Place;
                // Anchors the marker image at its horizontal middle and bottom edge.
                Pin.Anchor = new Microsoft.Maui.Graphics.Point(0.5, 1);
            }
            catch (Exception ex) { this.SilentErrorHandling(ex); }
        }
        public Pin Pin { get; private set; }

        // Editable
        public string EditName
        {
            get => name;
            set => SetProperty(ref name, value);
        }
        private string name = string.Empty;

        public string EditGroup
        {
            get => grp;
            set => SetProperty(ref grp, value);
        }
        private string grp = string.Empty;

        public void RemovePin()
        {
            // Remove
            SavedPin savedPin = App.Config.Pins.FirstOrDefault(x => x.Latitude == Pin.Position.Latitude && x.Longitude == Pin.Position.Longitude);
            if (savedPin != null)
            {
                App.Config.Pins.Remove(savedPin);
                App.Config.SavePins();
            }
        }

        public void Save()
        {
            // Update pin
            Pin.Label = EditName;
            // When no entry matches, AddPin is used instead; it shows a toast and adds nothing
            // once the saved-pin count reaches AppConfig.max_pins_allowed.
            SavedPin savedPin = App.Config.Pins.FirstOrDefault(x => x.Latitude == Pin.Position.Latitude && x.Longitude == Pin.Position.Longitude);
            if (savedPin != null)
            {
                savedPin.Name = EditName;
                savedPin.Group = EditGroup;
                App.Config.SavePins();
            }
            else
            {
                // Try add in case not found
                AddPin(Pin, EditGroup);
            }
        }
    }
}
