/*
 * Tree node for sub-devices that reuses DevTreeNode's reboot, export and import menus unchanged,
 * passing its arguments straight through.
 */
using CyroTo.Models;
using CyroTo.MEF.Abstractions;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;

using CalleVia.Internals;

namespace CalleVia.ViewModels
{
    public class SubDevTreeNode : DevTreeNode
    {
        public SubDevTreeNode(BaseViewModel owner, IPluginIndex pluginIndex):base(owner, pluginIndex)
        {
        }
    }
}
