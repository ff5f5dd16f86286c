// Stand-in for Prism's NotificationObject: only the members the tester calls.
using System.ComponentModel;

namespace Microsoft.Practices.Prism.ViewModel
{
    public abstract class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
