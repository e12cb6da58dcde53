// Stand-in for the host's shared MVVM library (Common.MVVM): the base of every view model, and
// what a drag of one list item over another hands to a reorder command.
namespace Common.MVVM
{
    using System.ComponentModel;

    public class ObservableItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace Common.MVVM.DataModels
{
    public class ItemsReorderCommandParameters
    {
        /// <summary>The dragged item.</summary>
        public object Item { get; set; }

        /// <summary>The item it was dropped over.</summary>
        public object MovedOver { get; set; }
    }
}
