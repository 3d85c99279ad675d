using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CyroTo.UI.Wpf.Mvvm.Models;

namespace CyroTo.UI.Wpf.Mvvm.ViewModels
{
    /// <summary>
    /// A node of the device trees: id, caption, the device (or group) it stands for in Tag, its
    /// children, and the tail icon/text that show the device status.
    /// </summary>
    public class BaseTreeNode : BaseViewModel
    {
        private string nodeId;
        private object caption;
        private object tag;
        private ObservableCollection<BaseTreeNode> children = new ObservableCollection<BaseTreeNode>();
        private bool isExpanded;
        private bool isSelected;
        private Color tailIconColor;
        private string tailText;
        private Visibility tailTextVisibility;

        public string NodeId { get => nodeId; set => SetProperty(ref nodeId, value); }

        /// <summary>
        /// Text or any content (e.g. a resource value) shown for the node.
        /// </summary>
        public object Caption { get => caption; set => SetProperty(ref caption, value); }

        /// <summary>
        /// The device or group of the node; read with its members bound at run time.
        /// </summary>
        public dynamic Tag { get => tag; set => SetProperty(ref tag, (object)value); }

        public DevTreeNodeType NodeType { get; set; }

        public ObservableCollection<BaseTreeNode> Children { get => children; set => SetProperty(ref children, value); }

        public bool IsExpanded { get => isExpanded; set => SetProperty(ref isExpanded, value); }

        public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }

        public Color TailIconColor { get => tailIconColor; set => SetProperty(ref tailIconColor, value); }

        public string TailText { get => tailText; set => SetProperty(ref tailText, value); }

        public Visibility TailTextVisibility { get => tailTextVisibility; set => SetProperty(ref tailTextVisibility, value); }

        /// <summary>
        /// Time stamp of the refresh that last listed the node.
        /// </summary>
        public long CreateTime { get; set; }

        /// <summary>
        /// A node without children is a leaf.
        /// </summary>
        public virtual bool IsLeaf => Children == null || Children.Count == 0;

        /// <summary>
        /// The node's context menu entries.
        /// </summary>
        public ReadOnlyObservableCollection<FrameworkElement> Commands => GetCommands();

        protected virtual ReadOnlyObservableCollection<FrameworkElement> GetCommands()
        {
            return new ReadOnlyObservableCollection<FrameworkElement>(new ObservableCollection<FrameworkElement>());
        }

        /// <summary>
        /// Called on a language change so that the node can renew its texts.
        /// </summary>
        public virtual void ChangeLan()
        {
        }

        /// <summary>
        /// This node or the first descendant (depth first) with the id; null when there is none.
        /// </summary>
        public BaseTreeNode FindByNodeId(string nodeId)
        {
            if (NodeId == nodeId)
                return this;

            if (Children == null)
                return null;

            foreach (var child in Children)
            {
                var found = child.FindByNodeId(nodeId);
                if (found != null)
                    return found;
            }

            return null;
        }

        public bool TryFindByNodeId(string nodeId, out BaseTreeNode node)
        {
            node = FindByNodeId(nodeId);
            return node != null;
        }

        /// <summary>
        /// Looks for the id among the direct children only.
        /// </summary>
        public bool FindChildrenByNodeId(string nodeId, out BaseTreeNode node)
        {
            node = null;
            if (Children == null)
                return false;

            foreach (var child in Children)
            {
                if (child.NodeId == nodeId)
                {
                    node = child;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the action on every descendant, depth first, parents before their children; the
        /// node itself is not visited.
        /// </summary>
        public void Every(Action<BaseTreeNode> action)
        {
            if (Children == null)
                return;

            foreach (var child in Children)
            {
                action(child);
                child.Every(action);
            }
        }

        /// <summary>
        /// Removes the descendants with the id, wherever they sit below this node.
        /// </summary>
        public void RemoveById(string nodeId)
        {
            if (Children == null)
                return;

            for (var i = Children.Count - 1; i >= 0; i--)
            {
                if (Children[i].NodeId == nodeId)
                    Children.RemoveAt(i);
                else
                    Children[i].RemoveById(nodeId);
            }
        }
    }
}
