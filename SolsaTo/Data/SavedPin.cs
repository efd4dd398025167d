/*
 * A user-saved map location that drives the surge list. It holds coordinates, name, group and a
 * chosen base-price index, plus JSON-ignored runtime data such as fetched prices and the highest
 * surge found. Title combines group, name and highest surge, and the setters for Name, Group and
 * HighestSurgeType also announce a Title change so bound views refresh. ToGooglePin and
 * FromGooglePin convert to and from a Maui.GoogleMaps pin by copying label, address and position.
 * CompareTo puts the device's own location first, then pins with AlwaysRefresh unset, then orders
 * by ascending highest surge.
 */
using Maui.GoogleMaps;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SolsaTo.Resx;
using SolsaTo.ViewModels;

namespace SolsaTo.Data
{
    public class SavedPin : ObservableObject, IComparable
    {
        private string name, group;
        private bool check;
        private int priceIdx;
        /// <summary>
        /// Built on the first read of BasePriceList and reused after that.
        /// </summary>
        private ObservableCollection<string> basePriceList = null;
        private string highestSurgeType;
        private string fullSurge;

        public double Latitude { get; set; }
        public double Longitude { get; set; }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                SetProperty(ref name, value);
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(Title));
            }
        }

        public string Group
        {
            get
            {
                return group;
            }
            set
            {
                SetProperty(ref group, value);
                OnPropertyChanged(nameof(Group));
                OnPropertyChanged(nameof(Title));
            }
        }

        public string Address { get; set; }
        /// <summary>
        /// For the device-location pin, reading this forces the backing flag to true. A false value
        /// set on that pin therefore never shows, and the getter writes the flag without raising a
        /// change notice.
        /// </summary>
        public bool AlwaysRefresh
        {
            get
            {
                if (IsMyLocation())
                {
                    check = true;
                }
                return check;
            }
            set
            {
                SetProperty(ref check, value);
            }
        }

        /// <summary>
        /// Clamped to 0..3 on read, so only the four list entries below can be chosen; index 4 in
        /// Price is unreachable from here.
        /// </summary>
        public int PriceIndex
        {
            get
            {

                // Out-of-range values are written back on read; for example, 7 becomes 3 and -2
                // becomes 0.
                if (priceIdx < 0)
                {
                    priceIdx = 0;
                }
                else if (priceIdx > 3)
                {
                    priceIdx = 3;
                }
                return priceIdx;
            }
            set
            {
                SetProperty(ref priceIdx, value);
            }
        }

        [JsonIgnore]
        public ObservableCollection<string> BasePriceList
        {
            get
            {
                // The four labels are resource strings read once, on first access, so a later
                // culture change does not update them.
                if (basePriceList == null)
                {
                    basePriceList = new ObservableCollection<string>();
                    basePriceList.Add(AppResources.SETTINGS_BASEPRICE1);
                    basePriceList.Add(AppResources.SETTINGS_BASEPRICE2);
                    basePriceList.Add(AppResources.SETTINGS_BASEPRICE3);
                    basePriceList.Add(AppResources.SETTINGS_BASEPRICE4);
                }
                return basePriceList;
            }
        }

        /// <summary>
        /// This and the surge fields below are runtime-only and excluded from JSON, so they start
        /// empty or zero after loading.
        /// </summary>
        [JsonIgnore]
        public List<Price> Prices { get; set; }

        [JsonIgnore]
        public double HighestSurge { get; set; }

        [JsonIgnore]
        public double HighestSurgeX { get; set; }

        [JsonIgnore]
        public double HighestSurgeB { get; set; }

        [JsonIgnore]
        public string HighestSurgeType
        {
            get
            {
                return highestSurgeType;
            }
            set
            {
                SetProperty(ref highestSurgeType, value);
                OnPropertyChanged(nameof(Title));
            }
        }

        [JsonIgnore]
        public string Title
        {
            get
            {
                // For example, Group Downtown, Name Mall, type X and surge 1.5 give "Downtown,
                // Mall [X 1.5]"; with no type the result is "Downtown, Mall".
                if (HighestSurgeType.IsNullOrEmpty())
                {
                    if (Group.IsNullOrEmpty())
                    {
                        return Name;
                    }
                    return $"{Group}, {Name}";
                }
                else
                {
                    if (Group.IsNullOrEmpty())
                    {
                        return $"{Name} [{HighestSurgeType} {HighestSurge}]";
                    }

                    return $"{Group}, {Name} [{HighestSurgeType} {HighestSurge}]";
                }
            }
        }

        [JsonIgnore]
        public string FullSurge
        {
            get
            {
                return fullSurge;
            }
            set
            {
                SetProperty(ref fullSurge, value);
            }
        }

        [JsonIgnore]
        public DateTime LastUpdateTime { get; set; }

        public Maui.GoogleMaps.Pin ToGooglePin()
        {
            // An anchor of (0.5, 1) places the bottom centre of the marker on the position.
            return new Maui.GoogleMaps.Pin
            {
                Type = Maui.GoogleMaps.PinType.Place,
                Label = Name,
                Address = Address,
                Position = new Maui.GoogleMaps.Position(Latitude, Longitude),
                Anchor = new Point(0.5, 1d),
            };
        }

        public static SavedPin FromGooglePin(Maui.GoogleMaps.Pin pin)
        {
            // Only label, address and position are copied; group, price index and the refresh flag
            // start at their defaults.
            return new SavedPin
            {
                Name = pin.Label,
                Address = pin.Address,
                Latitude = pin.Position.Latitude,
                Longitude = pin.Position.Longitude
            };
        }

        public bool IsMyLocation()
        {
            // The device-location pin is recognised only by one of two fixed names, so a user pin
            // given either name is treated the same way.
            return Name.SafeEquals("我的位置", true) || Name.SafeEquals("My Location", true);
        }

        /// <summary>
        /// A non-SavedPin argument makes the cast throw; a null argument compares as equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            SavedPin pin = (SavedPin)obj;
            if (pin == null)
            {
                return 0;
            }

            // "My Location" sorts first; two of them compare equal.
            if (pin.IsMyLocation())
            {
                return this.IsMyLocation() ? 0 : 1;
            }

            if (this.IsMyLocation())
            {
                return -1;
            }

            int rt = 0;

            // A pin with AlwaysRefresh false sorts before one with it true. Ties fall to
            // HighestSurge ascending, so surges of 1.2 and 1.8 put 1.2 first.
            if (pin.AlwaysRefresh == this.AlwaysRefresh)
            {
                rt = 0;
            }
            else if (pin.AlwaysRefresh)// this is false
            {
                rt = -1;// this is false
            }
            else if (this.AlwaysRefresh)// pin is false
            {
                rt = 1;// this is true
            }

            if (rt == 0)
            {
                return this.HighestSurge.CompareTo(pin.HighestSurge);
            }

            return rt;

        }
    }
}
