/*
 * Shared base for device tree nodes, with factories that build cloud and local device nodes
 * through the Autofac container. Each factory resolves the node type with the given owner as its
 * "owner" parameter, then fills id, caption, tag, type and tail-text visibility. Cloud devices
 * arrive as a grouping keyed by the main device id, which yields one parent node with its
 * sub-devices as children.
 */
using Autofac;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.UI;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;

using CalleVia.Internals;

namespace CalleVia.ViewModels;
public class DeviceBaseTreeNode : BaseTreeNode
{
    protected static readonly Guid KEY = Guid.Parse("{0BBF4F10-5ADE-4536-8FBF-B615FAE62A8A}");
    protected readonly BaseViewModel owner;
    protected static string LOG_GROUP = "DeviceTree";

    public DeviceBaseTreeNode(BaseViewModel owner)
    {
        this.owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    /// <summary>
    /// Every node type other than Group is treated as a leaf.
    /// </summary>
    public override bool IsLeaf => NodeType != DevTreeNodeType.Group;

    /// <summary>
    /// The grouping must contain an entry whose Devid equals its key, otherwise First throws. That
    /// entry becomes the parent, and every other entry becomes a SubDevTreeNode owned by the new
    /// parent node. All of them share createTime, but only the parent shows tail text.
    /// </summary>
    internal static DevTreeNode CreateDeviceNode(
        BaseViewModel owner, 
        IGrouping<string, Dev> dev, 
        long createTime
    )
    {
        var newLDN = GlobalHelper.Default.AutofacContainerHost.Resolve<DevTreeNode>(new NamedParameter("owner", owner));
        var devInfo = dev.First(i => i.Devid.Equals(dev.Key));
        newLDN.NodeId = MainTreeNodeIdBuilder.BuildCloudDeviceNodeId(devInfo.Devid);
        newLDN.Caption = devInfo.DisplayName;
        newLDN.Tag = devInfo;
        newLDN.NodeType = DevTreeNodeType.Device;
        newLDN.SetStatus(devInfo.OnlineStatus);
        newLDN.TailTextVisibility = Visibility.Visible;
        newLDN.CreateTime = createTime;

        var children = dev.Where(i => !i.Devid.Equals(dev.Key))
            .Select(i =>
            {
                var subNode = GlobalHelper.Default.AutofacContainerHost.Resolve<SubDevTreeNode>(new NamedParameter("owner", newLDN));
                subNode.NodeId = MainTreeNodeIdBuilder.BuildCloudDeviceNodeId(i.Devid);
                subNode.Caption = i.DisplayName;
                subNode.Tag = i;
                subNode.NodeType = DevTreeNodeType.Device;
                subNode.SetStatus(i.OnlineStatus);
                subNode.TailTextVisibility = Visibility.Collapsed;
                subNode.CreateTime = createTime;
                return subNode;
            });
        // ToList runs the lazy projection once, so each child node is resolved from the container
        // exactly once.
        newLDN.Children = new ObservableCollection<BaseTreeNode>(children.ToList());

        return newLDN;
    }

    internal static LocalDevTreeNode CreateDeviceNode(BaseViewModel owner, DiscoveredDevice dev)
    {
        var newLDN = GlobalHelper.Default.AutofacContainerHost.Resolve<LocalDevTreeNode>(new NamedParameter("owner", owner));
        newLDN.NodeId = MainTreeNodeIdBuilder.BuildLocalDeviceNodeId(dev.Sn);
        // The caption joins name and serial, so name Cam and serial 42 give "Cam(42)"; the node id
        // is built from the same serial.
        newLDN.Caption = $"{dev.Name}({dev.Sn})";
        newLDN.Tag = dev;
        newLDN.NodeType = DevTreeNodeType.LocalDevice;
        newLDN.TailTextVisibility = Visibility.Collapsed;

        return newLDN;
    }

    public override void ChangeLan()
    {
        
    }
}
