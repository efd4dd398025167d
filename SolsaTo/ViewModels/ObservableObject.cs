/*
 * Base change-notification object. SetProperty updates a backing field and raises PropertyChanged
 * only when the value actually differs, and OnPropertyChanged always raises the event on the main
 * thread, so code on worker threads can call it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Microsoft.Maui.Controls;

namespace SolsaTo.ViewModels
{
    public class ObservableObject : INotifyPropertyChanged
    {
        protected bool SetProperty<T>(ref T backingStore, T value,  
            [CallerMemberName]string propertyName = "",  
            Action onChanged = null)  
        {  
            // Equal values, as judged by the default comparer, return false and raise nothing.
            // onChanged runs before the notification.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))  
                return false;  
  
            backingStore = value;  
            onChanged?.Invoke();  
            OnPropertyChanged(propertyName);  
            return true;  
        }  
  
        #region INotifyPropertyChanged  
        public event PropertyChangedEventHandler PropertyChanged;  
  
        protected void OnPropertyChanged([CallerMemberName]string propertyName = "")
        {
            // The handler is copied first so that an unsubscription between the null check and the
            // call cannot null it out.
            var changed = PropertyChanged;
            if (changed == null)
                return;

            Device.BeginInvokeOnMainThread(() => changed.Invoke(this, new PropertyChangedEventArgs(propertyName)));
        }  
        #endregion 
    }
}
