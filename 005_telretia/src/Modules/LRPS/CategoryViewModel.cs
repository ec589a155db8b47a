/*
 * Holds one target category row for a selection list, with a check state, a display name and the
 * Revit Category it stands for. Changing the name also notifies the read-only ParameterName alias,
 * so views bound to either property stay in step.
 */
using Autodesk.Revit.DB;
using System.ComponentModel;

namespace telretia.Modules.LRPS
{
    // 대상 카테고리 단일 항목을 표현하는 ViewModel
    public class CategoryViewModel : ISelectableViewModel, INotifyPropertyChanged
    {
        private bool _isChecked;
        private string _categoryName;
        private Category _category;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public string CategoryName
        {
            get => _categoryName;
            set
            {
                _categoryName = value;
                OnPropertyChanged(nameof(CategoryName));
                // ParameterName is computed from CategoryName and has no setter of its own, so its
                // notification has to be raised here or bindings to it would keep showing the old
                // name.
                OnPropertyChanged(nameof(ParameterName));
            }
        }

        /// <summary>
        /// Exposes the category name under the same property name that ParameterViewModel uses, so
        /// both row kinds can be bound the same way.
        /// </summary>
        public string ParameterName => CategoryName;

        public Category Category
        {
            get => _category;
            set
            {
                _category = value;
                OnPropertyChanged(nameof(Category));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
