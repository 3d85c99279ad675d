namespace CyroTo.UI.Wpf.Mvvm.ViewModels
{
    /// <summary>
    /// What the shared UI helpers read from the main window's view model: the selected tree node,
    /// the selected tab, and whether a node is still in the trees.
    /// </summary>
    public abstract class BaseMainWindowViewModel : BaseViewModel
    {
        public abstract BaseTreeNode SelectedNode { get; }

        public abstract int SelectedTabId { get; }

        public abstract bool HasNode(string nodeId);
    }
}
