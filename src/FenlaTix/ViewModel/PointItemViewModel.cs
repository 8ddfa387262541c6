/*
 * Bindable row for a single point. Number, description and X/Y/Z are fixed at construction, while
 * IsChecked and IsStart raise PropertyChanged only when their value changes. Parent is assigned by
 * the owning PointGroupViewModel when the point's group collection changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FenlaTix.ViewModel
{
    public class PointItemViewModel : INotifyPropertyChanged
    {
        private bool _isChecked;
        private bool _isStart;

        public int PointNumber { get; }
        public string Description { get; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        /// <summary>
        /// Parent raises no change notification.
        /// </summary>
        public PointGroupViewModel Parent { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // The early return on an equal value stops repeated notifications when bindings
                // write back the same value.
                if (_isChecked == value) return;
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public bool IsStart
        {
            get => _isStart;
            set
            {
                if (_isStart == value) return;
                _isStart = value;
                OnPropertyChanged(nameof(IsStart));
            }
        }

        public PointItemViewModel(int number, string desc, double x, double y, double z)
        {
            PointNumber = number; Description = desc; X = x; Y = y; Z = z;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string p = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
