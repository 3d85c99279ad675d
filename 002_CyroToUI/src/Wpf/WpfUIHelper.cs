/*
 * Tracks MaterialDesign dialog hosts in a shared set so that dialog state can be queried by
 * identifier or across all hosts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MaterialDesignThemes.Wpf;

namespace CyroTo.UI.Wpf
{
    /// <summary>
    /// wpf界面相关辅助类
    /// </summary>
    public static class WpfUIHelper
    {
        public static HashSet<DialogHost> DialogHosts = new HashSet<DialogHost>();

        public static bool IsDialogOpen(object dialogIdentifier)
        {
            // A null identifier matches any host and takes the first in set order; when no host
            // matches, an exception is thrown rather than false returned.
            var dialogHost = DialogHosts.FirstOrDefault(dh => dialogIdentifier == null || object.Equals(dh.Identifier, dialogIdentifier));
            if (dialogHost == null)
            {
                throw new ArgumentNullException(@"dialoghsot");
            }

            return dialogHost.IsOpen;
        }

        public static bool IsAnyDialogOpen()
        {
            return DialogHosts.Count(dh => dh.IsOpen) > 0;
        }
    }
}
