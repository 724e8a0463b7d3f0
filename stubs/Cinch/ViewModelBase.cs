// Stand-in for Cinch's ViewModelBase: the property-change plumbing the view models call.
using System.ComponentModel;

namespace Cinch
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }
    }
}
