/*
 * Holds the tree of visibility nodes shown by the window and turns IsVisible changes into
 * visibility changes in the drawing. The constructor asks VisibilityCivilService for the tree,
 * then hooks Node_PropertyChanged onto every node at every depth. From then on, a change on a leaf
 * is sent to the service, and a change on a category is copied to its children, whose own events
 * carry it further down. The all-on and all-off commands set only the top-level nodes and rely on
 * that cascade.
 */
using RenreBex.Tools.Core.UI;
using RenreBex.Tools.VisibilityManager.Models;
using RenreBex.Tools.VisibilityManager.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

namespace RenreBex.Tools.VisibilityManager.UI
{
    public class VisibilityViewModel : ViewModelBase
    {
        private readonly VisibilityCivilService _service;

        public ObservableCollection<VisibilityNode> TreeNodes { get; set; }

        public ICommand TurnAllOnCommand { get; }
        public ICommand TurnAllOffCommand { get; }

        public VisibilityViewModel()
        {
            _service = new VisibilityCivilService();
            TreeNodes = new ObservableCollection<VisibilityNode>(_service.BuildModelTree());

            TurnAllOnCommand = new RelayCommand(_ => SetAllVisibility(true));
            TurnAllOffCommand = new RelayCommand(_ => SetAllVisibility(false));

            // Every depth must be hooked, because an unhooked child would change its value without
            // sending the change to the service or passing it further down.
            AttachPropertyChanged(TreeNodes);
        }

        /// <summary>
        /// Sets only the roots. Descendants follow through the category cascade in
        /// Node_PropertyChanged, and root leaves go straight to the service.
        /// </summary>
        private void SetAllVisibility(bool isVisible)
        {
            foreach (var node in TreeNodes)
            {
                node.IsVisible = isVisible;
            }
        }

        private void AttachPropertyChanged(ObservableCollection<VisibilityNode> nodes)
        {
            foreach (var node in nodes)
            {
                node.PropertyChanged += Node_PropertyChanged;
                if (node.Children.Count > 0) AttachPropertyChanged(node.Children);
            }
        }

        private void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsVisible")
            {
                var changedNode = sender as VisibilityNode;
                
                // A leaf may carry a single ObjectId, a list in ObjectIds, or both, and each one
                // that is present is applied. A leaf with both therefore reaches the service
                // twice.
                if (changedNode != null && !changedNode.IsCategory) 
                {
                    if (!changedNode.ObjectId.IsNull)
                    {
                        _service.SetEntityVisibility(changedNode.ObjectId, changedNode.IsVisible);
                    }
                }

                if (changedNode != null && !changedNode.IsCategory && changedNode.ObjectIds != null && changedNode.ObjectIds.Count > 0)
                {
                    _service.SetMultipleEntitiesVisibility(changedNode.ObjectIds, changedNode.IsVisible);
                }

                if (changedNode != null && changedNode.IsCategory)
                {
                    // Setting a child that differs raises that child's own IsVisible change and
                    // runs this handler for it. Nested categories cascade this way and leaves
                    // reach the service. Children that already match are skipped.
                    foreach (var child in changedNode.Children)
                    {
                        if (child.IsVisible != changedNode.IsVisible)
                            child.IsVisible = changedNode.IsVisible;
                    }
                }
            }
        }
    }
}
