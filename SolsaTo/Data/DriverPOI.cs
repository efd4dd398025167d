/*
 * Groups online drivers and reporting events into two observable collections.
 */
using System.Collections.ObjectModel;

namespace SolsaTo.Data
{
    public class DriverPOI
    {
        public ObservableCollection<OnlineDriver> Drivers { get; set; }
        public ObservableCollection<ReportingEvent> Events { get; set; }
    }
}
