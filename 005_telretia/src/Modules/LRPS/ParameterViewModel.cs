/*
 * Holds one parameter row that a user can tick in a selection list, along with the parameter's
 * identity (name, Guid, storage type, shared flag, optional built-in id) and descriptive metadata.
 * The identity properties and IsChecked raise PropertyChanged so bound WPF controls refresh. The
 * metadata properties are plain auto-properties and raise no notification, so a view does not pick
 * up later changes to them.
 */
using Autodesk.Revit.DB;
using System;
using System.ComponentModel;

namespace telretia.Modules.LRPS
{
    // 단일 파라미터 ViewModel
    public class ParameterViewModel : ISelectableViewModel, INotifyPropertyChanged
    {
        private bool _isChecked;
        private string _parameterName;
        private Guid _guid;
        private StorageType _storageType;
        private bool _isShared;
        /// <summary>
        /// Nullable, so a row can exist with no built-in parameter id; it stays null until the
        /// setter is called.
        /// </summary>
        private BuiltInParameter? _builtInParameter;

        public string DataTypeId { get; set; }
        public string Datatype { get; set; }
        public string ParameterGroupId { get; set; }
        public int BuiltInParameterGroupId { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Visible and UserModifiable start true, while the other flags start false, when an object
        /// initializer leaves them out.
        /// </summary>
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public bool HideWhenNoValue { get; set; }
        public bool IsTypeParameter { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            // Raises PropertyChanged on every assignment, even when the value is unchanged,
            // because there is no equality check before notifying.
            set
            {
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public string ParameterName
        {
            get => _parameterName;
            set
            {
                _parameterName = value;
                OnPropertyChanged(nameof(ParameterName));
            }
        }

        public Guid Guid
        {
            get => _guid;
            set
            {
                _guid = value;
                OnPropertyChanged(nameof(Guid));
            }
        }

        public StorageType StorageType
        {
            get => _storageType;
            set
            {
                _storageType = value;
                OnPropertyChanged(nameof(StorageType));
            }
        }

        public bool IsShared
        {
            get => _isShared;
            set
            {
                _isShared = value;
                OnPropertyChanged(nameof(IsShared));
            }
        }

        public BuiltInParameter? BuiltInParameter
        {
            get => _builtInParameter;
            set
            {
                _builtInParameter = value;
                OnPropertyChanged(nameof(BuiltInParameter));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional invoke skips notification when nothing is subscribed, so setters
        /// work before any binding is attached.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
