/*
 * Exports the Plcnet310 plug-in to the host through MEF. The constructor scans this assembly once
 * for types carrying ModuleAttribute, and GetModules hands out that index. RegisterTypes puts one
 * shared CategoryIndex into the Autofac container, together with every category's view and view
 * model type, so the container can build them. LoadApplicationResources merges the English strings
 * into the application resources. FastCall takes numbered shortcut requests; method 101 restarts a
 * device through the cloud or the local socket, under a progress dialog.
 */
using System;
using System.Collections.Generic;
using System.Composition;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Autofac;
using CyroTo.Abstractions;
using CyroTo.MEF.Abstractions;
using CyroTo.MEF.Abstractions.Modules;
using CyroTo.Models.ATCommands;
using CyroTo.UI;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils.Extensions;
using Fenrinix.Products.Plcnet310lib.Internals;
using Fenrinix.Products.Plcnet310lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet310lib
{
    /// <summary>
    /// The Plcnet310 product plug-in, made as the Plcnet210 and Plcnet510 ones are. The code names no
    /// serial-number prefix for a 310 gateway, so Matches is empty: no device is matched to this
    /// plug-in by its serial number.
    /// </summary>
    [Export(typeof(IProductPlugin))]
    [ExportMetadata("Id", "{A5FEA683-B266-4996-8738-2F768D504F27}")]
    [ExportMetadata("Name", PLUGIN_NAME)]
    [ExportMetadata("Version", "1.0")]
    [ExportMetadata("Matches", new string[0])]
    [ExportMetadata("MatchedVersion", "V1.2.14.000000.0000")]
    public class Plcnet310Product : IProductPlugin
    {
        // USBViewModel compares the current plug-in with this name.
        internal const string PLUGIN_NAME = "Plcnet310";
        /// <summary>
        /// Keyed by ModuleAttribute.Id; two module types with one Id make ToDictionary throw in the
        /// constructor, as do two metadata entries of the same Name on one type.
        /// </summary>
        private readonly IDictionary<int, (ModuleAttribute attr, Dictionary<string, object> meta)> modules;

        public Plcnet310Product()
        {
            // Only attributes declared on the type itself are read (inherit false), and the first
            // ModuleAttribute is taken if there are several.
            modules = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(ModuleAttribute), false).Length > 0)
                .Select(t => (
                    attr: t.GetCustomAttributes(typeof(ModuleAttribute), false).Cast<ModuleAttribute>().First(),
                    meta: t.GetCustomAttributes(typeof(ModuleMetadataAttribute), false).Cast<ModuleMetadataAttribute>().ToDictionary(i => i.Name, i => (object)i.Value)))
                .ToDictionary(i => i.attr.Id);
        }

        public IDictionary<int, (ModuleAttribute attr, Dictionary<string, object> meta)> GetModules()
        {
            // The same dictionary is returned each time; it is built once, in the constructor.
            return modules;
        }

        // One shared CategoryIndex, and each category's view and view model type.
        public void RegisterTypes(ContainerBuilder containerBuilder)
        {
            CategoryIndex categoryIndex = new CategoryIndex();
            // The instance is created here, so every resolve of ICategoryIndex gets this same
            // object, the one whose categories are registered below.
            containerBuilder.RegisterInstance(categoryIndex).As<ICategoryIndex>().SingleInstance();

            foreach (var category in categoryIndex.GetCategories())
            {
                // Both types are registered as themselves, so the views and view models can be
                // resolved with their constructor dependencies.
                containerBuilder.RegisterType(category.ca.ViewType);
                containerBuilder.RegisterType(category.ca.ViewModelType);
            }
        }

        public void LoadApplicationResources()
        {
            ResourceDictionary lang = new ResourceDictionary();
            // The dictionary is added last among the merged dictionaries, and WPF searches those
            // from last to first, so its keys win over equal keys added earlier.
            lang.Source = new Uri("pack://application:,,,/Fenrinix.Products.Plcnet310lib;component/Resources/Language/en.xaml", UriKind.Absolute);
            Application.Current.Resources.MergedDictionaries.Add(lang);
        }

        // Only method 101 (reboot) does anything; 101 is returned either way.
        public async Task<int> FastCall(int method, object state)
        {
            // The logger is resolved on every call, even for methods that do nothing.
            var logger = GlobalHelper.Default.AutofacContainerHost.Resolve<ISimpleLogger>();
            if (method == 101)
            {
                // The restart is awaited, but its result is dropped.
                await FastReboot(state, logger);
            }
            return 101;
        }

        // state is the (sn, node type) of the device to restart.
        static async Task<int> FastReboot(object state, ISimpleLogger logger)
        {
            (string sn, DevTreeNodeType devType) = ((string sn, DevTreeNodeType devType))state;
            // The device manager comes from the container on each call.
            var deviceManager = GlobalHelper.Default.AutofacContainerHost.Resolve<IDeviceManager>();
            var cmd = ATCmdIndex.Get("reboot", "plcnet310").ToCmd();

            await Application.Current.ShowProgressDialogTask(async () =>
            {
                // Both paths wait up to five seconds for an OK reply; other node types send
                // nothing, though the dialog is still shown.
                if (devType == DevTreeNodeType.Device)
                {
                    await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), Encoding.UTF8, ATCommandResultType.OK);
                }
                else if (devType == DevTreeNodeType.LocalDevice)
                {
                    await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), Encoding.UTF8, ATCommandResultType.OK);
                }
            }, null, ex => ExceptionsHelper.GetFriendlyError(ex, 1),
            (ex, errorMessage) => logger.Error("Send AT command failed!" + errorMessage, ex, nameof(Plcnet310Product)));
            // A send error is turned into a friendly message by ExceptionsHelper and logged by the
            // two handlers above; 0 is returned once the dialog task completes.
            return 0;
        }
    }
}
