/*
 * Wraps a value of any type with checked and enabled flags for list binding, raising
 * PropertyChanged with the property's name whenever Item, IsChecked or IsEnabled is assigned, even
 * when the new value equals the old one.
 */
using System.ComponentModel;

namespace MTDiagnosticTool
{
    public class CheckedListItem<T> : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;

        private bool isChecked;
        private bool isEnabled;
        private int id;
        private T item;

        public CheckedListItem() { }

        /// <summary>
        /// Writes the fields directly, so construction raises no PropertyChanged; both flags
        /// default to true when omitted.
        /// </summary>
        public CheckedListItem(T item, bool isChecked = true, bool isEnabled = true)
        {
            this.item = item;
            this.isChecked = isChecked;
            this.isEnabled = isEnabled;
        }



        public T Item
        {
            get { return item; }
            set
            {
                item = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Item"));
            }
        }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IsChecked"));
            }
        }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IsEnabled"));
            }
        }

        /// <summary>
        /// Unlike the other properties, setting ID raises no PropertyChanged, so bound views won't
        /// see changes to it.
        /// </summary>
        public int ID { get { return id; } set { id = value;}}
    }
}
