/*
 * Holds a rider's stored settings: identity, premium flag, bag list, a last-update stamp and the
 * saved map pins, kept in a change-notifying collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SolsaTo.Data
{
    public class DriverConfig
    {
        public string RiderId { get; set; }
        public string Email { get; set; }
        public bool IsPremium { get; set; }
        public List<string> Bags { get; set; }
        public long LastUpdate { get; set; }
        public ObservableCollection<SavedPin> Pins { get; set; }
    }
}
