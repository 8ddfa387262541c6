/*
 * Lets a user pick Civil 3D COGO points through the CAD service and shows them as groups keyed by
 * description, each group's points sorted by number. Each point's check and start flags drive the
 * connect commands. Those commands walk every group that has at least two checked points and ask
 * the service to draw polylines, pairs or stairs. Every IsChecked or IsStart change re-raises
 * CanExecuteChanged on all commands and updates the group's all-checked state. RelayCommand and
 * RelayCommand<T> wrap delegates as WPF ICommand instances.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace FenlaTix.ViewModel
{
    public class PointsTreeViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Service that performs the point selection and every drawing operation.
        /// </summary>
        private readonly FenlaTix.Services.ICadPointService _cad;

        public RelayCommand SelectPointsCommand { get; }
        public RelayCommand ConnectCheckedCommand { get; }
        public RelayCommand ConnectByNumberCommand { get; }
        public RelayCommand ConnectPairsCommand { get; }

        public RelayCommand CheckAllGroupsCommand { get; }
        public RelayCommand UncheckAllGroupsCommand { get; }
        public RelayCommand InvertGroupsCommand { get; }

        public RelayCommand ConnectStairsCommand { get; }

        private bool _isSelecting;
        public bool IsSelecting
        {
            get => _isSelecting;
            // Raising CanExecuteChanged here lets the select button disable itself while a
            // selection is running; the null check covers the time before the command is assigned.
            private set
            {
                _isSelecting = value;
                OnPropertyChanged();
                // atualiza o estado do comando com segurança
                SelectPointsCommand?.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<PointGroupViewModel> Groups { get; } = new ObservableCollection<PointGroupViewModel>();

        public PointsTreeViewModel(FenlaTix.Services.ICadPointService cad)
        {
            _cad = cad;

            SelectPointsCommand = new RelayCommand(SelectPoints);
            ConnectCheckedCommand = new RelayCommand(ConnectCheckedByGroups, CanConnect);
            ConnectByNumberCommand = new RelayCommand(ConnectByNumberByGroups, CanConnect);
            ConnectPairsCommand = new RelayCommand(ConnectPairsByGroups, CanConnectPairs);
            CheckAllGroupsCommand = new RelayCommand(CheckAllGroups, HasGroups);
            UncheckAllGroupsCommand = new RelayCommand(UncheckAllGroups, HasGroups);
            InvertGroupsCommand = new RelayCommand(ToggleAllGroups, HasGroups);
            ConnectStairsCommand = new RelayCommand(ConnectStairsByGroups, CanConnect);

            // This second assignment is the instance the property finally holds, and its guard
            // blocks a new selection while one is running.
            SelectPointsCommand = new RelayCommand(SelectPoints, () => !IsSelecting);
        }

        /// <summary>
        /// Passes the checked points in display order. Only a group with exactly two checked start
        /// points produces stairs; every other group is skipped.
        /// </summary>
        private void ConnectStairsByGroups()
        {
            foreach (var g in Groups)
            {
                // 1) checados (ordem de exibição)
                var pontos = g.Points
                    .Where(p => p.IsChecked)
                    .Select(p => new Point3d(p.X, p.Y, p.Z))
                    .ToList();

                if (pontos.Count < 2) continue;

                // 2) inícios (na ordem exibida)
                var inicios = g.Points
                    .Where(p => p.IsChecked && p.IsStart)
                    .Select(p => new Point3d(p.X, p.Y, p.Z))
                    .ToList();

                // Se existirem 2 inícios, usa exatamente eles
                var desc = g.Description;

                if (inicios.Count == 2)
                    _cad.CreateStairs(pontos, inicios[0], inicios[1], desc);
            }
        }

        private bool CanConnect()
        {
            // True when at least one group has two or more checked points; CanConnectPairs uses
            // the same test.
            return Groups.Any(g => g.Points.Count(p => p.IsChecked) >= 2);
        }

        private bool CanConnectPairs()
            => Groups.Any(g => g.Points.Count(p => p.IsChecked) >= 2);

        private bool HasGroups()
        => Groups.Count > 0;

        private void CheckAllGroups()
        {
            foreach (var g in Groups)
                g.IsAllChecked = true;

            RaiseAllCanExecute();
        }

        private void UncheckAllGroups()
        {
            foreach (var g in Groups)
                g.IsAllChecked = false;

            RaiseAllCanExecute();
        }

        /// <summary>
        /// Any value other than true becomes true, and true becomes false.
        /// </summary>
        private void ToggleAllGroups()
        {
            foreach (var g in Groups)
                g.IsAllChecked = g.IsAllChecked != true;

            RaiseAllCanExecute();
        }

        /// <summary>
        /// Re-raised after any change to groups or check flags so that bound buttons re-query their
        /// CanExecute delegates.
        /// </summary>
        private void RaiseAllCanExecute()
        {
            ConnectCheckedCommand.RaiseCanExecuteChanged();
            ConnectByNumberCommand.RaiseCanExecuteChanged();
            ConnectPairsCommand.RaiseCanExecuteChanged();
            ConnectStairsCommand.RaiseCanExecuteChanged();

            CheckAllGroupsCommand.RaiseCanExecuteChanged();
            UncheckAllGroupsCommand.RaiseCanExecuteChanged();
            InvertGroupsCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Joins the checked points of each group in ascending point-number order, not display
        /// order, with one polyline per group.
        /// </summary>
        private void ConnectByNumberByGroups()
        {
            foreach (var g in Groups)
            {
                var pts = g.Points
                    .Where(p => p.IsChecked)
                    .OrderBy(p => p.PointNumber)
                    .ToList();

                if (pts.Count < 2) continue;

                var locs = pts.Select(p => new Point3d(p.X, p.Y, p.Z)).ToList();
                _cad.Create3dPolylineByNumber(locs, g.Description);
            }
        }

        /// <summary>
        /// Same ordering and minimum of two as ConnectByNumberByGroups; the service decides the
        /// pairs from geometry.
        /// </summary>
        private void ConnectPairsByGroups()
        {
            foreach (var g in Groups)
            {
                var pts = g.Points
                    .Where(p => p.IsChecked)
                    .OrderBy(p => p.PointNumber)
                    .ToList();

                if (pts.Count < 2) continue;

                var locs = pts.Select(p => new Point3d(p.X, p.Y, p.Z)).ToList();
                _cad.Create3dPolylinesPairwiseByGeometry(locs, g.Description);
            }
        }

        public void Reset()
        {
            Groups.Clear();
        }

        /// <summary>
        /// The early return and the finally block keep IsSelecting true only while a selection
        /// runs, even when the service throws.
        /// </summary>
        private void SelectPoints()
        {
            if (IsSelecting) return;

            try
            {
                IsSelecting = true;

                // desconecta handlers antigos
                foreach (var p in Groups.SelectMany(g => g.Points))
                    p.PropertyChanged -= OnPointPropertyChanged;

                Groups.Clear();

                var points = _cad.SelectCogoPoints();

                // Blank or whitespace descriptions share the "(Sem descrição)" group, and groups
                // are listed in key order.
                var grouped = points
                    .GroupBy(p => string.IsNullOrWhiteSpace(p.RawDescription) ? "(Sem descrição)" : p.RawDescription)
                    .OrderBy(g => g.Key);

                foreach (var g in grouped)
                {
                    var group = new PointGroupViewModel(g.Key);

                    foreach (var p in g.OrderBy(x => x.PointNumber))
                    {
                        var loc = p.Location;

                        // PointNumber is cast to int, and each item takes the group key as its
                        // description.
                        var item = new PointItemViewModel(
                            (int)p.PointNumber,
                            g.Key,          // coerente com o Description do grupo
                            loc.X,
                            loc.Y,
                            loc.Z
                        );

                        // Marking a point as a start also checks it, so a start point is always
                        // among the checked points the connect commands use.
                        item.PropertyChanged += (s, e) =>
                        {
                            if (e.PropertyName == nameof(item.IsStart) && item.IsStart)
                                item.IsChecked = true;
                        };

                        item.PropertyChanged += OnPointPropertyChanged;

                        group.Points.Add(item);
                    }

                    Groups.Add(group);
                }

                RaiseAllCanExecute();
            }
            finally
            {
                IsSelecting = false;
            }
        }


        /// <summary>
        /// Ignores every property except IsChecked and IsStart, then refreshes command states and
        /// the parent group's all-checked state.
        /// </summary>
        private void OnPointPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(PointItemViewModel.IsChecked) &&
                e.PropertyName != nameof(PointItemViewModel.IsStart))
                return;

            RaiseAllCanExecute();

            // atualiza o catraca do grupo
            if (sender is PointItemViewModel item)
                item.Parent?.RecalcIsAllChecked();
        }

        /// <summary>
        /// Start point rules for each group. With no starts, the lowest-numbered checked point is
        /// used. With one start, that point is used. With two, the service draws two polylines side
        /// by side. With three or more, only the first start in display order is used. For example,
        /// checked points 7, 3 and 9 with no start begin at 3.
        /// </summary>
        private void ConnectCheckedByGroups()
        {
            foreach (var g in Groups)
            {
                var pontos = g.Points
                    .Where(p => p.IsChecked)
                    .Select(p => new Point3d(p.X, p.Y, p.Z))
                    .ToList();

                if (pontos.Count < 2) continue;

                var inicios = g.Points
                    .Where(p => p.IsChecked && p.IsStart)
                    .Select(p => new Point3d(p.X, p.Y, p.Z))
                    .ToList();

                var desc = g.Description;

                if (inicios.Count == 0)
                {
                    var start = g.Points
                        .Where(p => p.IsChecked)
                        .OrderBy(p => p.PointNumber)
                        .Select(p => new Point3d(p.X, p.Y, p.Z))
                        .First();

                    _cad.Create3dPolylineByProximity(pontos, start, desc);
                }
                else if (inicios.Count == 1)
                {
                    _cad.Create3dPolylineByProximity(pontos, inicios[0], desc);
                }
                else if (inicios.Count == 2)
                {
                    _cad.CreateTwo3dPolylinesSideBySide(pontos, inicios[0], inicios[1], desc);
                }
                else
                {
                    _cad.Create3dPolylineByProximity(pontos, inicios[0], desc);
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string p = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    public class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        /// <summary>
        /// A missing canExecute means the command is always enabled.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object parameter) => _execute();

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class RelayCommand<T> : System.Windows.Input.ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// A parameter of type T is passed through. A null parameter is accepted only when
        /// default(T) is null, so a RelayCommand&lt;int&gt; given null reports false. Any other
        /// type also reports false.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            if (_canExecute == null) return true;

            // Se o parâmetro é do tipo certo, chama o delegate tipado
            if (parameter is T t)
                return _canExecute(t);

            // Se veio null, permite chamar com default(T) (cuidado com tipos por-valor)
            if (parameter == null && default(T) == null)
                return _canExecute(default(T));

            // Curto-circuita para não bater no caster inválido
            return false;
        }

        /// <summary>
        /// Follows the same rules as CanExecute; a value-type T given null, or a parameter of the
        /// wrong type, does nothing.
        /// </summary>
        public void Execute(object parameter)
        {
            
            if (parameter is T t)
            {
                _execute(t);
                return;
            }

            if (parameter == null && default(T) == null)
                _execute(default(T));
        }
        public event EventHandler CanExecuteChanged;
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

}
