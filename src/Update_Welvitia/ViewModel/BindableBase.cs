/*
 * Subclasses call RaisePropertyChanged with a property name to tell bound listeners it changed;
 * with no subscriber the call does nothing.
 */
using System.ComponentModel;

namespace Update_Welvitia.ViewModel
{
    public class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
