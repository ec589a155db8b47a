/*
 * One row of the spool properties grid: a spool parameter's name and value as shown for the
 * selected spools. Value and IsMixed notify, so the view model can push edits back to the spools.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SOLRONIX.Features.Spools.ViewModels
{
    public class SpoolParameterViewItem : INotifyPropertyChanged
    {
        private string _value;
        private bool _isMixed;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Parameter { get; set; }

        public string Value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                _value = value;
                OnPropertyChanged();
            }
        }

        public bool IsEditable { get; set; }

        public bool IsMixed
        {
            get => _isMixed;
            set
            {
                if (_isMixed == value) return;
                _isMixed = value;
                OnPropertyChanged();
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
