/*
 * Maps a numeric or device MQTT status onto a tree node's tail icon color and localized tail text:
 * 1 gives green online and 0 gives gray offline.
 */
using System;
using System.Windows;
using System.Windows.Media;
using CyroTo.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm.ViewModels;

namespace CalleVia.Internals
{
    internal static class BaseTreeNodeExtensions
    {
        public static void SetStatus(this BaseTreeNode baseTreeNode, long status)
        {
            // Any value other than 0 or 1 leaves the node's color and text unchanged.
            if (status == 1L)
            {
                baseTreeNode.TailIconColor = Colors.Green;
                baseTreeNode.TailText = (string)Application.Current.FindResourceSafe(Strings.Status_Panel_NetworkType_Online);
            }
            else if (status == 0L)
            {
                baseTreeNode.TailIconColor = Colors.Gray;
                baseTreeNode.TailText = (string)Application.Current.FindResourceSafe(Strings.Status_Panel_NetworkType_Offline);
            }
        }

        /// <summary>
        /// Converts the enum to its underlying number so both overloads share one mapping; a member
        /// valued 1 shows green online.
        /// </summary>
        public static void SetStatus(this BaseTreeNode baseTreeNode, DeviceMqttMessageStatus status)
        {
            baseTreeNode.SetStatus(Convert.ToInt64(status));
        }
    }
}
