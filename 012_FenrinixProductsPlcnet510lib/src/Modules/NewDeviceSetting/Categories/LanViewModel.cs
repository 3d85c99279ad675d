/*
 * Backs a panel that shows and edits a device's LAN settings: IP, subnet mask, DHCP flag and two
 * DNS servers. Reading sends a batch of AT queries to the selected device and copies the parsed
 * replies into bindable properties. Writing first validates those properties, then sends one set
 * command per setting. The tree node type picks the route: a Device node goes through the cloud
 * calls, a LocalDevice node through the socket JSON calls. Export and Import reuse the same read,
 * validate and write paths to turn the settings into a dictionary and back.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Fenrinix.Products.Plcnet510lib.Internals;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
  /// <summary>
  /// Panel state lives only in the bindable properties, and every read, write, export and import
  /// goes through them.
  /// </summary>
  internal class LanViewModel : BaseViewModel, ICategoryViewModel, IExportable
  {
    /// <summary>
    /// Carries all AT traffic. The constructor rejects null here, but the logger is stored
    /// unchecked.
    /// </summary>
    private readonly IDeviceManager deviceManager;
    private readonly ISimpleLogger logger;

    public LanViewModel( IDeviceManager deviceManager, ISimpleLogger logger )
    {
      this.deviceManager = deviceManager ?? throw new ArgumentNullException( nameof( deviceManager ) );
      this.logger = logger;
    }

    /// <summary>
    /// Holds whatever integer the dhcpen query returned, and set_dhcpen sends it back unchanged.
    /// </summary>
    private int lAN_DHCP = 0;

    public int LAN_DHCP
    {
      get => lAN_DHCP;
      set => SetProperty( ref lAN_DHCP, value );
    }

    /// <summary>
    /// The empty string is both the initial value and the value ClearPanel restores.
    /// </summary>
    private string lAN_IP = "";

    public string LAN_IP
    {
      get => lAN_IP;
      set => SetProperty( ref lAN_IP, value );
    }

    private string lAN_Mask = "";

    public string LAN_Mask
    {
      get => lAN_Mask;
      set => SetProperty( ref lAN_Mask, value );
    }

    [Obsolete( "弃用", true )]
    private string lAN_Gw = "";

    [Obsolete( "弃用", true )]
    public string LAN_Gw
    {
      get => lAN_Gw;
      set => SetProperty( ref lAN_Gw, value );
    }

    [Obsolete( "", true )]
    private string lAN_Start = "";

    /// <summary>
    /// 弃用2024/8/1
    /// </summary>
    [Obsolete( "", true )]
    public string LAN_Start
    {
      get => lAN_Start;
      set => SetProperty( ref lAN_Start, value );
    }

    [Obsolete( "", true )]
    private string lAN_End = "";

    /// <summary>
    /// 弃用2024/8/1
    /// </summary>
    [Obsolete( "", true )]
    public string LAN_End
    {
      get => lAN_End;
      set => SetProperty( ref lAN_End, value );
    }

    /// <summary>
    /// DNS1 and DNS2 are both filled from the single dhcpddns query and written back together by
    /// one set_dhcpddns command.
    /// </summary>
    private string dns1 = "";

    public string DNS1
    {
      get => dns1;
      set => SetProperty( ref dns1, value );
    }


    private string dns2 = "";

    public string DNS2
    {
      get => dns2;
      set => SetProperty( ref dns2, value );
    }

    /// <summary>
    /// 读取网络设置
    /// </summary>
    public ICommand ReadCommand => new AsyncAwaitBestPractices.MVVM.AsyncCommand<object>( Read );

    /// <summary>
    /// 写入网络设置
    /// </summary>
    public ICommand WriteCommand => new AsyncAwaitBestPractices.MVVM.AsyncCommand<object>( Write );

    /// <summary>
    /// Ignores all three flags and blocks until Read, with its progress dialog, has finished.
    /// </summary>
    void ICategoryViewModel.Load( bool noClean, bool showError, bool showProgress )
    {
      Read( null ).ConfigureAwait( false ).GetAwaiter().GetResult();
    }

    void ICategoryViewModel.Active( Action fin )
    {
      Task.Run( () =>
      {
        // Waits one second on a pool thread before querying the selected device. The fin callback
        // is marshalled back to the UI thread through Application.Current.Invoke and runs whether Active
        // succeeded or threw.
        Task.Delay( 1000 ).Wait();
        Active();
      } ).ContinueWith( t => Application.Current.Invoke( fin ) );
    }

    void ICategoryViewModel.Deactivate()
    {

    }

    /// <summary>
    /// Clears first, so an offline device or an unhandled node type leaves blank fields instead of
    /// the previous device's values. A null isOnline counts as online, and only an explicit false
    /// stops the load. The tag is cast according to the node type, so a tag of another type throws
    /// InvalidCastException.
    /// </summary>
    private void LoadPanel(string _sn,  DevTreeNodeType devType, object tag, bool? isOnline )
    {
      ClearPanel();

      if ( isOnline != null && isOnline == false )
      {
        return;
      }
      if ( devType == DevTreeNodeType.Device )
      {
        var t = ( Dev ) tag;

        LoadCloudDevInfo( _sn, t.Mac );
      }
      else if ( devType == DevTreeNodeType.LocalDevice )
      {
        var t = ( DiscoveredDevice ) tag;

        LoadLocalDevInfo( t.Ver, _sn, t.MAC );
      }
    }

    private void ClearPanel()
    {
      LAN_IP = "";
      LAN_Mask = "";
      DNS1 = "";
      DNS2 = "";
    }

    private void Active()
    {
      // Runs on a pool thread, so LoadPanel's exceptions are passed to ShowWhenThrowError instead
      // of being lost in the task.
      if ( Application.Current.GetCurrentSelectedDeviceAndCanConnect( out _, out var _sn, out var devType, out var tag, out var isOnline ) )
      {
        Application.Current.ShowWhenThrowError( () => LoadPanel( _sn, devType, tag, isOnline ) );
      }
    }

    /// <summary>
    /// The command parameter is not used. If no device is selected or it cannot be connected,
    /// nothing happens.
    /// </summary>
    private async Task Read( object e )
    {
      if ( Application.Current.GetCurrentSelectedDeviceAndCanConnect( out _, out var _sn, out var devType, out var tag, out var isOnline ) )
      {
        await Application.Current.ShowProgressDialogTask( () =>
        {
          LoadPanel( _sn, devType, tag, isOnline );
          return Task.CompletedTask;
        } );
      }
    }

    /// <summary>
    /// Builds four query commands and sends them as one batch with a 5-second timeout. Each reply
    /// is located by its own command through MatchResult, so the batch order (dhcpen first) does
    /// not matter for parsing. The dhcpddns reply must have at least two values: index 0 becomes
    /// DNS1 and index 1 becomes DNS2. Properties are assigned as each reply is parsed, so a failure
    /// partway leaves the earlier fields filled.
    /// </summary>
    private void LoadCloudDevInfo( string sn, string mac)
    {
      var cmdget1 = ATCmdIndex.Get( nameof( ATCmdIndex.Keys.get_lanip),"plcnet510").ToCmd();
      var cmdget2 = ATCmdIndex.Get( nameof( ATCmdIndex.Keys.get_lanmask), "plcnet510").ToCmd();
      var cmdget3 = ATCmdIndex.Get( nameof( ATCmdIndex.Keys.get_dhcpen), "plcnet510").ToCmd();
      var cmdget4 = ATCmdIndex.Get( nameof( ATCmdIndex.Keys.get_dhcpddns), "plcnet510").ToCmd();
      // Blocks synchronously, which is why callers run this inside the progress dialog task or on
      // a pool thread.
      MqttA_ATResult[] ret = deviceManager.SendCloudA_ATCmds( sn, TimeSpan.FromSeconds(5), null, cmdget3, cmdget1, cmdget2,cmdget4 ).ConfigureAwait( false ).GetAwaiter().GetResult();
      var parse1 = ret.MatchResult( cmdget1, (string)Application.Current.FindResourceSafe<string>( "Msg_AT_Command_Not_Found_Result" ).FormatTo( "lanip" ), "get lanip" );
      LAN_IP = parse1.QueryResults[0];
      var parse2 = ret.MatchResult( cmdget2, (string)Application.Current.FindResourceSafe<string>( "Msg_AT_Command_Not_Found_Result" ).FormatTo( "lanmask" ), "get lanmask" );
      LAN_Mask = parse2.QueryResults[0];
      var parse3 = ret.MatchResult( cmdget4, (string)Application.Current.FindResourceSafe<string>( "Msg_AT_Command_Not_Found_Result" ).FormatTo( "dhcpddns" ), "get dhcpddns" );
      DNS1 = parse3.QueryResults[0]; DNS2 = parse3.QueryResults[1];
      var parse4 = ret.MatchResult( cmdget3, (string)Application.Current.FindResourceSafe<string>( "Msg_AT_Command_Not_Found_Result" ).FormatTo( "dhcpen" ), "get dhcpen" );
      // Throws FormatException when the reply is not an integer; for example, "1" gives 1.
      LAN_DHCP =int.Parse( parse4.QueryResults[0] );
    }

    /// <summary>
    /// Same sequence and parsing as LoadCloudDevInfo, only the batch goes over the local socket
    /// JSON channel.
    /// </summary>
    private void LoadLocalDevInfo( string ver, string sn, string mac )
    {
      var cmdget1 = ATCmdIndex.Get(nameof(ATCmdIndex.Keys.get_lanip), "plcnet510").ToCmd();
            var cmdget2 = ATCmdIndex.Get(nameof(ATCmdIndex.Keys.get_lanmask), "plcnet510").ToCmd();
            var cmdget3 = ATCmdIndex.Get(nameof(ATCmdIndex.Keys.get_dhcpen), "plcnet510").ToCmd();
            var cmdget4 = ATCmdIndex.Get(nameof(ATCmdIndex.Keys.get_dhcpddns), "plcnet510").ToCmd();
      MqttA_ATResult[] ret = deviceManager.SendSocketJsonATCmds( sn, TimeSpan.FromSeconds( 5 ), null, cmdget3, cmdget1, cmdget2,cmdget4 ).ConfigureAwait( false ).GetAwaiter().GetResult();
      var parse1 = ret.MatchResult( cmdget1, (string)Application.Current.FindResourceSafe<string>( "Msg_AT_Command_Not_Found_Result" ).FormatTo( "lanip" ), "get lanip" );
      LAN_IP = parse1.QueryResults[0];
      var parse2 = ret.MatchResult( cmdget2, (string)Application.Current.FindResourceSafe<string>( "Msg_AT_Command_Not_Found_Result" ).FormatTo( "lanmask" ), "get lanmask" );
      LAN_Mask = parse2.QueryResults[0];
      var parse3 = ret.MatchResult( cmdget4, (string)Application.Current.FindResourceSafe<string>( "Msg_AT_Command_Not_Found_Result" ).FormatTo( "dhcpddns" ), "get dhcpddns" );
      DNS1 = parse3.QueryResults[0]; DNS2 = parse3.QueryResults[1];
      var parse4 = ret.MatchResult( cmdget3, (string)Application.Current.FindResourceSafe<string>( "Msg_AT_Command_Not_Found_Result" ).FormatTo( "dhcpen" ), "get dhcpen" );
      LAN_DHCP = int.Parse( parse4.QueryResults[0] );
    }

    /// <summary>
    /// Checks the backing fields in order IP, mask, DNS1, DNS2 and stops at the first invalid one.
    /// Each error message names its field. The mask's label comes from a resource with leading and
    /// trailing colons trimmed off. Only the DNS2 check passes the extra true argument.
    /// </summary>
    private void Verify()
    {
      ThrowHelper.CheckIpAddress( lAN_IP, ( string ) Application.Current.FindResourceSafe<string>( "Dict_String_IPAddress_Invalid" ).FormatTo( "IP" ));
      ThrowHelper.CheckIpAddress( lAN_Mask, (string)Application.Current.FindResourceSafe<string>( "Dict_String_IPAddress_Invalid" ).FormatTo( ( ( string ) Application.Current.FindResourceSafe( "Status_Panel_Net_Mask" ) ).Trim(':') ));
      ThrowHelper.CheckIpAddress( dns1, (string)Application.Current.FindResourceSafe<string>( "Dict_String_IPAddress_Invalid" ).FormatTo( "DNS1" ));
      ThrowHelper.CheckIpAddress( dns2, (string)Application.Current.FindResourceSafe<string>( "Dict_String_IPAddress_Invalid" ).FormatTo( "DNS2" ),true );
    }

    /// <summary>
    /// An explicitly offline device gets a message box and no write. Verify runs inside the
    /// progress task, so validation failures reach the same error handlers as failed sends. Those
    /// handlers turn the exception into a friendly message and log it with the "Send AT command
    /// failed!" prefix.
    /// </summary>
    private async Task Write( object e )
    {
      if ( Application.Current.GetCurrentSelectedDeviceAndCanConnect( out _, out var sn, out var devType, out var tag, out var isOnline ) )
      {
        if ( isOnline != null && isOnline == false )
        {
          Application.Current.ShowMainWindowsMessageBox( ( string ) Application.Current.FindResourceSafe( "Msg_Device_Must_Online" ), "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk );
          return;
        }

        await Application.Current.ShowProgressDialogTask( async () =>
        {
          Verify();
          if ( devType == DevTreeNodeType.Device )
          {
            var t = ( Dev ) tag;
            await WriteCloudDevInfo( sn, t.Mac );
          }
          else if ( devType == DevTreeNodeType.LocalDevice )
          {
            var t = ( DiscoveredDevice ) tag;
            await WriteLocalDevInfo( sn, t.MAC );
          }
        }, null,
        ex => ExceptionsHelper.GetFriendlyError( ex, 1 ),
        ( ex, errorMessage ) => this.logger.Error( "Send AT command failed!" + errorMessage, ex, nameof( LanViewModel ) ) );
      }
    }

    /// <summary>
    /// UTF-8 encoding shared by every set command sent from this class.
    /// </summary>
    private static System.Text.Encoding encoding = System.Text.Encoding.UTF8;
    /// <summary>
    /// Sends four set commands one at a time, each awaited with a 5-second timeout and expecting an
    /// OK result, in the order IP, mask, DNS pair, DHCP flag. If one throws, the later commands are
    /// not sent, so the device can be left partly updated.
    /// </summary>
    private async Task WriteCloudDevInfo( string sn, string mac )
    {
      string cmd = ATCmdIndex.Get( nameof( ATCmdIndex.Keys.set_lanip), "plcnet510").ToCmd( LAN_IP );
      await this.deviceManager.SendCloudATCmdParse( sn, cmd, TimeSpan.FromSeconds( 5 ), encoding,
        ATCommandResultType.OK );

      cmd = ATCmdIndex.Get( nameof( ATCmdIndex.Keys.set_lanmask), "plcnet510" ).ToCmd( LAN_Mask );
      await this.deviceManager.SendCloudATCmdParse( sn, cmd, TimeSpan.FromSeconds( 5 ), encoding,
        ATCommandResultType.OK );

      cmd = ATCmdIndex.Get( nameof( ATCmdIndex.Keys.set_dhcpddns), "plcnet510" ).ToCmd( DNS1, DNS2 );
      await this.deviceManager.SendCloudATCmdParse( sn, cmd, TimeSpan.FromSeconds( 5 ), encoding,
        ATCommandResultType.OK );

      cmd = ATCmdIndex.Get( nameof( ATCmdIndex.Keys.set_dhcpen), "plcnet510" ).ToCmd( LAN_DHCP );
      await this.deviceManager.SendCloudATCmdParse( sn, cmd, TimeSpan.FromSeconds( 5 ), encoding,
        ATCommandResultType.OK );
    }

    /// <summary>
    /// Same order and OK expectation as WriteCloudDevInfo, sent over the local socket JSON channel.
    /// </summary>
    private async Task WriteLocalDevInfo( string sn, string mac )
    {
      string cmd = ATCmdIndex.Get( nameof( ATCmdIndex.Keys.set_lanip), "plcnet510").ToCmd( LAN_IP );
      await this.deviceManager.SendSocketJsonATCmdParse( sn, cmd, TimeSpan.FromSeconds( 5 ), encoding,
        ATCommandResultType.OK );

      cmd = ATCmdIndex.Get( nameof( ATCmdIndex.Keys.set_lanmask), "plcnet510" ).ToCmd( LAN_Mask );
      await this.deviceManager.SendSocketJsonATCmdParse( sn, cmd, TimeSpan.FromSeconds( 5 ), encoding,
        ATCommandResultType.OK );

      cmd = ATCmdIndex.Get( nameof( ATCmdIndex.Keys.set_dhcpddns), "plcnet510" ).ToCmd( DNS1, DNS2 );
      await this.deviceManager.SendSocketJsonATCmdParse( sn, cmd, TimeSpan.FromSeconds( 5 ), encoding,
        ATCommandResultType.OK );

      cmd = ATCmdIndex.Get( nameof( ATCmdIndex.Keys.set_dhcpen), "plcnet510" ).ToCmd( LAN_DHCP );
      await this.deviceManager.SendSocketJsonATCmdParse( sn, cmd, TimeSpan.FromSeconds( 5 ), encoding,
        ATCommandResultType.OK );
    }

    #region 导入导出


    /// <summary>
    /// Re-reads the device before exporting, so unsaved edits in the panel are overwritten by the
    /// device's current values. An offline device leaves the fields blank, and Verify then checks
    /// those empty strings. Throws with the must-be-online message when no connectable device is
    /// selected.
    /// </summary>
    public Task<IDictionary<string, object>> Export()
    {
      return Task.Run<IDictionary<string, object>>( () =>
      {
        // This runs on a pool thread, so LoadPanel sets the bound properties from that thread.
        if ( Application.Current.GetCurrentSelectedDeviceAndCanConnect( out _, out var _sn, out var devType, out var tag, out var isOnline ) )
        {
          LoadPanel( _sn, devType, tag, isOnline );
          Verify();

          //导出设定LAN配置。
          var d = new Dictionary<string, object>
          {
            { "Lan_lAN_IP",this.LAN_IP },
            { "Lan_lAN_Mask",this.LAN_Mask },
            { "Lan_dns1",this.DNS1 },
            { "Lan_dns2", this.DNS2 },
            { "Lan_lAN_DHCP",this.LAN_DHCP }
          };

          return d;
        }
        else
        {
          throw new Exception( Application.Current.FindResourceSafe<string>( "Msg_Device_Must_Online" ) );
        }
      } );
    }

    /// <summary>
    /// Unlike Write, the online flag is discarded here, so an offline device goes straight on to
    /// the send attempts.
    /// </summary>
    public Task Import( IDictionary<string, object> dict )
    {
      return Task.Run( async () =>
      {
        if ( Application.Current.GetCurrentSelectedDeviceAndCanConnect( out _, out var sn, out var devType, out var tag, out _ ) )
        {
          // Imported values are copied into the panel properties before Verify, so a validation
          // failure leaves them shown on the panel without writing anything.
          dict.GetValueFromSetting<string>( "Lan_lAN_IP", v => this.LAN_IP = v );
          dict.GetValueFromSetting<string>( "Lan_lAN_Mask", v => this.LAN_Mask = v );
          dict.GetValueFromSetting<string>( "Lan_dns1", v => this.DNS1 = v );
          dict.GetValueFromSetting<string>( "Lan_dns2", v => this.DNS2 = v );
          dict.GetValueFromSetting<int>( "Lan_lAN_DHCP", v => this.LAN_DHCP = v );

          this.Verify();
          //写入。
          if ( devType == DevTreeNodeType.Device )
          {
            var t = ( Dev ) tag;
            await WriteCloudDevInfo( sn, t.Mac );
          }
          else if ( devType == DevTreeNodeType.LocalDevice )
          {
            var t = ( DiscoveredDevice ) tag;
            await WriteLocalDevInfo( sn, t.MAC );
          }
        }
        else
        {
          throw new Exception( Application.Current.FindResourceSafe<string>( "Msg_Device_Must_Online" ) );
        }
      } );
    }

    #endregion
  }
}
