/*
 * A named group with a checked flag that raises property-change notifications and can be sorted by
 * name.
 */
using System;
using SolsaTo.ViewModels;

namespace SolsaTo.Data
{
    public class PinGroup: ObservableObject, IComparable
    {
        private string name;
        private bool check;

        public string Name
        {
            get => name;
            set
            {
                SetProperty(ref name, value);
                OnPropertyChanged(nameof(Name));
            }
        }

        public bool IsChecked
        {
            get => check;
            set
            {
                SetProperty(ref check, value);
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public int CompareTo(object obj)
        {
            // Orders groups by Name using culture-sensitive string comparison. The argument must
            // be a PinGroup, and a null Name on this instance throws.
            PinGroup group = (PinGroup)obj;
            return Name.CompareTo(group.Name);
        }
    }
}
