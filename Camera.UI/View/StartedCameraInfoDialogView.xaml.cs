/*
 * Dialog that shows a tree and exposes the user's selection in it as two bindable properties with
 * change notification. After construction it waits for the tree's item containers to be generated,
 * then selects the first item. If that item has children, it repeats the wait one level down, so
 * the first branch is selected down to its first leaf. Each selection sets SelectedSourceData to
 * the parent node's data, or to the node's own data at the top level. It also sets
 * SelectedTreeViewItemData to the node's data and passes the node's Tag to the details element.
 * Any collapsed node is reopened at once.
 */
namespace Camera.UI.View
{
    using Camera.Common.Annotations;
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using FirstFloor.ModernUI.Windows.Controls;

    public partial class StartedCameraInfoDialogView : ModernDialog, INotifyPropertyChanged
    {
        /// <summary>
        /// Data of the selected tree node, or null when the selection source is not a TreeViewItem.
        /// </summary>
        private object selectedTreeViewItemData;

        /// <summary>
        /// Data of the selected node's parent, falling back to the node's own data for top-level
        /// nodes.
        /// </summary>
        private object selectedSourceData;

        public StartedCameraInfoDialogView()
        {
            this.InitializeComponent();
            this.TreeView1.ItemContainerGenerator.StatusChanged += this.ItemContainerGeneratorStatusChanged;
        }

        public object SelectedTreeViewItemData
        {
            get
            {
                return this.selectedTreeViewItemData;
            }
            set
            {
                // An equal value raises no PropertyChanged, so reselecting the same data does not
                // refresh bindings.
                if (object.Equals(value, this.selectedTreeViewItemData))
                {
                    return;
                }
                this.selectedTreeViewItemData = value;
                this.OnPropertyChanged("SelectedTreeViewItemData");
            }
        }

        public object SelectedSourceData
        {
            get
            {
                return this.selectedSourceData;
            }
            set
            {
                if (object.Equals(value, this.selectedSourceData))
                {
                    return;
                }
                this.selectedSourceData = value;
                this.OnPropertyChanged("SelectedSourceData");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void ItemContainerGeneratorStatusChanged(object sender, EventArgs e)
        {
            var containersGenerator = sender as ItemContainerGenerator;
            // Ignores earlier generator states, because ContainerFromIndex returns nothing until
            // the containers exist.
            if (containersGenerator == null || containersGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                return;
            }

            // Unsubscribes so that each generator selects its first item only once.
            containersGenerator.StatusChanged -= this.ItemContainerGeneratorStatusChanged;

            var firstItem = containersGenerator.ContainerFromIndex(0) as TreeViewItem;
            if (firstItem != null)
            {
                if (firstItem.HasItems)
                {
                    firstItem.ItemContainerGenerator.StatusChanged += this.ItemContainerGeneratorStatusChanged;
                }

                firstItem.IsSelected = true;
            }
        }

        private void TreeView1_OnSelected(object sender, RoutedEventArgs e)
        {
            var item = e.OriginalSource as TreeViewItem;
            // For a top-level item the owning ItemsControl is the TreeView itself, so the cast
            // yields null and no parent is found.
            TreeViewItem parentTreeViewItem = item == null
                ? null
                : ItemsControl.ItemsControlFromItemContainer(item) as TreeViewItem;

            this.SelectedSourceData = (parentTreeViewItem == null ? null : parentTreeViewItem.DataContext) ??
                                      ((item == null) ? null : item.DataContext);

            this.SelectedTreeViewItemData = item == null ? null : item.DataContext;

            this.SelectedItemDetails.Tag = item == null ? null : item.Tag;
        }

        private void TreeView1_OnCollapsed(object sender, RoutedEventArgs e)
        {
            var item = e.OriginalSource as TreeViewItem;
            if (item != null)
            {
                // Reopens the node straight away, so the tree stays fully expanded.
                item.IsExpanded = true;
            }
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
