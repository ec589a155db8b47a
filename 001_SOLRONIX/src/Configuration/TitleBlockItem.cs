/*
 * A title-block entry of tag, key and value. Only Value raises change notifications, so later
 * changes to Tag or Key are not pushed to bound views.
 */
using System.ComponentModel;

namespace SOLRONIX.Configuration
{
    public class TitleBlockItem : INotifyPropertyChanged
    {
        public string Tag { get; set; }
        public string Key { get; set; }

        private string _value;
        public string Value
        {
            get => _value;
            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
