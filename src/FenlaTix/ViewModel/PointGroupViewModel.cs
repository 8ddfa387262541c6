/*
 * View model for a group of points with a tri-state select-all box. Setting IsAllChecked to true
 * or false pushes that value to every point. Any change to the Points collection re-links each
 * point's Parent and recomputes the tri-state. A change to a single point's IsChecked reaches the
 * box only through a call to RecalcIsAllChecked.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace FenlaTix.ViewModel
{
    public class PointGroupViewModel : INotifyPropertyChanged
    {
        public string Description { get; }

        private bool? _isAllChecked = false;

        public bool? IsAllChecked
        {
            get => _isAllChecked;
            set
            {
                if (_isAllChecked == value) return;
                _isAllChecked = value;
                OnPropertyChanged(nameof(IsAllChecked));

                // Null, the indeterminate state, only updates the box and leaves the points
                // unchanged.
                if (value == true || value == false)
                {
                    foreach (var p in Points) p.IsChecked = value.Value;
                }
            }
        }

        public ObservableCollection<PointItemViewModel> Points { get; } = new ObservableCollection<PointItemViewModel>();

        public PointGroupViewModel(string description)
        {
            Description = description;
            Points.CollectionChanged += (s, e) =>
            {
                // Every point is re-parented on each change, not only the added ones, because the
                // handler does not read the event's new items.
                foreach (var p in Points) p.Parent = this;
                RecalcIsAllChecked();
            };
        }

        public void RecalcIsAllChecked()
        {
            // An empty group goes through the setter, which has no points to push to.
            if (Points.Count == 0) { IsAllChecked = false; return; }
            int countTrue = Points.Count(p => p.IsChecked);

            // The field is written directly rather than through the setter, so a recalculation
            // does not push the value back onto the points. For example, 2 of 3 checked gives
            // null, and 3 of 3 gives true.
            if (countTrue == 0) _isAllChecked = false;
            else if (countTrue == Points.Count) _isAllChecked = true;
            else _isAllChecked = null;

            OnPropertyChanged(nameof(IsAllChecked));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string p = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
