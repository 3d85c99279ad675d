/*
 * Plugs the Plcnet210 product into the host through an exported IProductPlugin that carries
 * Matches and MatchedVersion metadata. The constructor scans this assembly for types marked with
 * ModuleAttribute and indexes them by module id together with their metadata, which GetModules
 * returns. RegisterTypes puts one shared CategoryIndex into the Autofac container and registers
 * each category's view and view model types, so the status view model can build its tabs from that
 * index. FastCall dispatches quick actions, where method 101 sends a reboot AT command to a
 * device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Windows;
using System.Composition;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using Autofac;
using Newtonsoft.Json.Linq;
using Prism.Events;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using CyroTo;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.MEF.Abstractions;
using CyroTo.Models.ATCommands;
using CyroTo.UI;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Abstractions;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Wpf.Controls.Dialogs;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet210lib
{
    [Export(typeof(IProductPlugin))]
    [ExportMetadata("Id", "{4214FDF5-B97F-4C8B-B1BF-9CE67442FA7E}")]
    [ExportMetadata("Name", PLUGIN_NAME)]
    [ExportMetadata("Version", "1.0")]
    [ExportMetadata("Matches", new string[] { "014014", "014021" })]
    [ExportMetadata("MatchedVersion", "V1.2.14.000000.0000")]
    public class Plcnet210Product : IProductPlugin
    {
        internal const string PLUGIN_NAME = "Plcnet210";
        // Keyed by ModuleAttribute.Id; each metadata dictionary maps a ModuleMetadata name to its
        // value.
        private readonly IDictionary<int, (CyroTo.MEF.Abstractions.Modules.ModuleAttribute attr, Dictionary<string, object> metas)> modules;

        public Plcnet210Product()
        {
            // Each type contributes its first ModuleAttribute, and ToDictionary throws if two
            // types share an Id; for example, DeviceStatusPanelDefinition yields key 3 with
            // metadata Icon_Res.
            modules = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.GetCustomAttributes(typeof(CyroTo.MEF.Abstractions.Modules.ModuleAttribute), false).Length > 0).Select(t =>
            (
                attr: t.GetCustomAttributes(typeof(CyroTo.MEF.Abstractions.Modules.ModuleAttribute), false).Cast<CyroTo.MEF.Abstractions.Modules.ModuleAttribute>().First(),
                metas: t.GetCustomAttributes(typeof(CyroTo.MEF.Abstractions.Modules.ModuleMetadataAttribute), false).Cast<CyroTo.MEF.Abstractions.Modules.ModuleMetadataAttribute>().ToDictionary(i => i.Name, i => (object)i.Value)
            )
            ).ToDictionary(attr => attr.attr.Id);
        }

        public IDictionary<int, (CyroTo.MEF.Abstractions.Modules.ModuleAttribute attr, Dictionary<string, object> meta)> GetModules()
        {
            return modules;
        }

        public void RegisterTypes(ContainerBuilder containerBuilder)
        {
            CategoryIndex categoryIndex = new CategoryIndex();
            // A single CategoryIndex instance is shared as ICategoryIndex, so the categories the
            // view models read are the same ones registered below.
            _ = containerBuilder.RegisterInstance(categoryIndex).As<ICategoryIndex>().SingleInstance();

            foreach (var category in categoryIndex.GetCategories())
            {
                // Views and view models are registered as their own types so the container can
                // build each category panel with its dependencies.
                _ = containerBuilder.RegisterType(category.Attribute.ViewType);
                _ = containerBuilder.RegisterType(category.Attribute.ViewModelType);
            }
        }

        public void LoadApplicationResources()
        {
            ResourceDictionary plugins_res_dict = new ResourceDictionary();
            // Only the English dictionary is merged at start-up; the pack URI takes the assembly
            // name at run time.
            plugins_res_dict.Source = new Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Resources/Language/en.xaml", UriKind.Absolute);
            Application.Current.Resources.MergedDictionaries.Add(plugins_res_dict);
        }

        public async Task<int> FastCall(int method, object state)
        {
            // The logger is resolved from the global container on each call.
            ISimpleLogger logger = GlobalHelper.Default.AutofacContainerHost.Resolve<ISimpleLogger>();

            // Only method 101 does anything; any other value falls through, and every call returns
            // 101.
            switch (method)
            {
                case 101:
                    await FastReboot(state, logger);
                    break;
                default:
                    break;
            }

            return 101;
        }

        // state must be a boxed (string sn, DevTreeNodeType devType) tuple; any other value throws
        // InvalidCastException when it is unboxed.
        private static async Task<int> FastReboot(object state, ISimpleLogger logger)
        {
            (string sn, DevTreeNodeType devType) = ((string sn, DevTreeNodeType devType))state;
            IDeviceManager deviceManager = GlobalHelper.Default.AutofacContainerHost.Resolve<IDeviceManager>();
            string cmd = ATCmdIndex.Get("reboot", "plcnet210").ToCmd();

            await Application.Current.ShowProgressDialogTask(async () =>
            {
                // Cloud devices receive the command over the cloud channel and local devices over
                // the socket, each with a 5 second timeout; other node types send nothing.
                if (devType == DevTreeNodeType.Device)
                {
                    _ = await deviceManager
                        .SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), Encoding.UTF8);
                }
                else if (devType == DevTreeNodeType.LocalDevice)
                {
                    _ = await deviceManager
                        .SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), Encoding.UTF8);
                }
            }, null, (ex) =>
            {
                // Result mismatches format the localized match-error text with the command, type
                // errors also add the raw reply with CR and LF trimmed from both ends, and other
                // errors use their own message; the last delegate logs the failure.
                return ex switch
                {
                    AtResultNotMatchedException e => string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Result_Match_Error") as string, e.Cmd),
                    AtResultTypeMatchException e => string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Result_Type_Invalid") as string, e.Cmd, e.ATCommandResult.Raw.Trim('\r', '\n')),
                    _ => ex.Message,
                };
            }, (ex, errorMessage) => { logger.Error($"Send AT command failed!{errorMessage}", ex, nameof(Plcnet210Product)); });

            return 0;
        }
    }
}
