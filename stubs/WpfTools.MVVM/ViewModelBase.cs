// Stand-in for the ViewModelBase of the WpfTools.MVVM library, which no registry serves:
// property change notification for view models.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WpfTools.MVVM
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
