/*
 * Exposes the Plcnet510 product plugin to the host through a MEF export whose metadata lists
 * matched device model codes. It builds its module table once from attributes on this assembly's
 * types and registers the category index and category view types with Autofac. It also merges the
 * English language dictionary into the application and answers FastCall requests, where method 101
 * reboots a device with an AT command.
 */
using Autofac;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;

using System.Composition;
using CyroTo.MEF.Abstractions.Modules;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.UI.Wpf;
using MahApps.Metro.Controls.Dialogs;
using CyroTo.UI;
using CyroTo.Utils.Extensions;
using System.Linq;
using System.Text;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.MEF.Abstractions;

using Fenrinix.Products.Plcnet510lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet510lib
{
    /// <summary>
    /// AppAlone510 产品功能扩展(插件)的工厂
    /// </summary>
    [Export(typeof(IProductPlugin))]
    [ExportMetadata("Id", "{0FC8EA6E-716A-4816-90D4-5EF201304864}")]
    [ExportMetadata("Name", Plcnet510Product.PLUGIN_NAME)]
    [ExportMetadata("Version", "1.0")]
    //匹配文件中的设备型号
    [ExportMetadata("Matches", new string[] { "014010", "014011", "014019", "014020" })]
    [ExportMetadata("MatchedVersion", "V1.2.14.000000.0000")]
    public class Plcnet510Product : IProductPlugin
    {
        // Name compared against event and current-plugin names in the view model to ignore traffic
        // for other plugins.
        internal const string PLUGIN_NAME = "Plcnet510";
        private readonly IDictionary<int, (
        CyroTo.MEF.Abstractions.Modules.ModuleAttribute attr,
        Dictionary<string, object> meta)
       > modules;

        public Plcnet510Product()
        {
            // Only the first ModuleAttribute of each type is kept. ToDictionary throws
            // ArgumentException if two types share an Id or one type repeats a metadata Name.
            // Example: DeviceStatusPanelDefinition yields key 3 with meta {Icon_Res:
            // Main_Tab_Header_Status_Icon}.
            this.modules = Assembly.GetExecutingAssembly().GetTypes()
                 .Where(t => t.GetCustomAttributes(typeof(ModuleAttribute), false).Length > 0)
                 .Select(t => (
                     // 获取类型的module特性
                     attr: t.GetCustomAttributes(typeof(ModuleAttribute), false).Cast<ModuleAttribute>().First(),
                     // 提取metadata特性
                     meta: t.GetCustomAttributes(typeof(ModuleMetadataAttribute), false)
                         .Cast<ModuleMetadataAttribute>()
                         .ToDictionary(i => i.Name, i => i.Value)
                 ))
                 .ToDictionary(attr => attr.attr.Id);
        }

        public IDictionary<int, (
        CyroTo.MEF.Abstractions.Modules.ModuleAttribute attr,
        Dictionary<string, object> meta)
       > GetModules()
        {
            // Returns the same dictionary instance built in the constructor, not a copy.
            return this.modules;
        }

        public void RegisterTypes(ContainerBuilder containerBuilder)
        {
            // One CategoryIndex instance serves every ICategoryIndex resolution, and the
            // categories it reports decide which view and view model types get registered.
            CategoryIndex categoryIndex = new CategoryIndex();

            containerBuilder.RegisterInstance <CategoryIndex>(categoryIndex)
                .As<ICategoryIndex>().SingleInstance();

            foreach (var attr in categoryIndex.GetCategories())
            {
                containerBuilder.RegisterType(attr.Item1.ViewType);
                containerBuilder.RegisterType(attr.Item1.ViewModelType);
            }
        }

        public void LoadApplicationResources()
        {
            ResourceDictionary lang = new ResourceDictionary();
            // Only English is merged here, as an absolute pack URI; the panels' LangSettingChanged
            // builds per-language URIs to the same folder.
            lang.Source = new Uri("pack://application:,,,/Fenrinix.Products.Plcnet510lib;component/Resources/Language/en.xaml", UriKind.Absolute);
            Application.Current.Resources.MergedDictionaries.Add(lang);
        }

        public async Task<int> FastCall(int method, object state)
        {
            var logger = GlobalHelper.Default.AutofacContainerHost.Resolve<ISimpleLogger>();
            // Any method other than 101 does nothing, and the return value is 101 whichever method
            // was asked for.
            if (method == 101)
            {
                // state must be a (string, DevTreeNodeType) tuple, which FastReboot unboxes by
                // cast; any other value throws InvalidCastException.
                await Plcnet510Product.FastReboot(state, logger);
            }
            return 101;
        }

        /// <summary>
        /// 快速重启设备
        /// </summary>
        /// <param name="state"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        static async Task<int> FastReboot(object state, ISimpleLogger logger)
        {
            (string sn, DevTreeNodeType devType) = ((string sn, DevTreeNodeType nodeType))state;

            var deviceManager = GlobalHelper.Default.AutofacContainerHost.Resolve<IDeviceManager>();

            // Looks up the reboot command under the "plcnet510" set.
            var cmd = ATCmdIndex.Get("reboot", "plcnet510").ToCmd();

            await Application.Current.ShowProgressDialogTask(async () =>
            {
                // Cloud devices get the command through the cloud path and local devices through
                // the socket JSON path, each waiting 5 seconds for an OK result. Other node types
                // send nothing but still show the progress dialog.
                if (devType == DevTreeNodeType.Device)
                {
                    await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), Encoding.UTF8,
                        ATCommandResultType.OK);
                }
                else if (devType == DevTreeNodeType.LocalDevice)
                {
                    await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), Encoding.UTF8,
                        ATCommandResultType.OK);
                }
            }, showError: true,
            otherException: ex =>
            {
                // Turns the two AT result exceptions into localized messages naming the command,
                // with the raw reply trimmed of CR and LF for type mismatches; other exceptions
                // keep their own message.
                switch (ex)
                {
                    case AtResultNotMatchedException argEx:
                        return string.Format(Application.Current
                            .FindResourceSafe("Msg_AT_Command_Result_Match_Error") as string, argEx.Cmd);
                    case AtResultTypeMatchException argEx:
                        return string.Format(Application.Current
                            .FindResourceSafe("Msg_AT_Command_Result_Type_Invalid") as string,
                            argEx.Cmd, argEx.ATCommandResult.Raw.Trim(new[] { '\r', '\n' }));
                    default:
                        return ex.Message;
                }
            },
            exception: (ex, errorMessage) =>
            {
                // Logs the failure with the message built above appended.
                logger.Error("Send AT command failed!" + errorMessage, ex, nameof(Plcnet510Product));
            }
            );
            // Returns 0 once the dialog task completes; FastCall discards this value.
            return 0;
        }
    }
}
