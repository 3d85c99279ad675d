/*
 * Fills a network status panel for the device currently selected in the application by sending AT
 * commands to it. Device nodes are queried through the cloud channel and LocalDevice nodes over
 * the local socket channel. Load and Active both go through LoadPanel, which can reset the bound
 * properties to placeholders, stops for devices reported offline, and then picks the channel by
 * node type. PingCommand runs Ping, which stores the selected serial in deviceSn before PingCloud
 * or PingLocal read it. The delay result is written into one of two bindable properties, chosen by
 * the command parameter.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CyroTo;
using CyroTo.Models.ATCommands;
using CyroTo.Utils.Extensions;
using CyroTo.Models.APIResult;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using CyroTo.Abstractions;
using CyroTo.Models;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceStatus.Categories;

/// <summary>
/// The host drives this view model through ICategoryViewModel's Load, Active and Deactivate.
/// Deactivate is empty, so leaving the category does not stop a load that Active has already
/// started.
/// </summary>
internal class NetworkViewModel : BaseViewModel, ICategoryViewModel
{
	/// <summary>
	/// This host is passed as the argument of the get_pingsvr command, so the ping runs on the
	/// device, not on this PC. The "c" and "p" buttons both ping this same host; they differ only
	/// in which delay property receives the answer.
	/// </summary>
	const string PING_HOST = "www.baidu.com";

	/// <summary>
	/// Passed to the TrySend...ParseRaw calls that LoadCloudDelay and LoadLocalDelay use to decode
	/// the raw ping reply.
	/// </summary>
	private static Encoding encoding = Encoding.UTF8;
	/// <summary>
	/// The constructor requires deviceManager and throws ArgumentNullException without it. The
	/// logger is not checked, so a null logger only fails once an error callback tries to log.
	/// </summary>
	private readonly IDeviceManager deviceManager;
	private readonly ISimpleLogger logger;
	private string serverConnectionStatus_Fenrinix = "";
	private Color serverConnectionStatus_Fenrinix_Color = Colors.Gray;
	private Visibility fenrinixCloudDelayVisibility = Visibility.Collapsed;
	/// <summary>
	/// Starts as "0ms", but ClearPanel resets it to null, so after the first clear the delay text
	/// is null rather than this value.
	/// </summary>
	private string fenrinixCloudDelay = "0ms";

	private string serverConnectionStatus_Private = "";
	private Color serverConnectionStatus_Private_Color = Colors.Gray;
	private Visibility privateCloudDelayVisibility = Visibility.Collapsed;
	/// <summary>
	/// Starts as null, matching what ClearPanel writes back.
	/// </summary>
	private string privateCloudDelay;

	/// <summary>
	/// Both signal strengths come from int.Parse in the LTE and WiFi loaders, and ClearPanel resets
	/// them to 0.
	/// </summary>
	private int lte_SignalStrength;
	private int wifi_SignalStrength;
	/// <summary>
	/// "------" is the placeholder shown until the device answers; ClearPanel writes the same text
	/// back.
	/// </summary>
	private string networkType = "------";

	private Visibility wan_Visibility = Visibility.Collapsed;
	private string wan_IP = "------";

	private Visibility lte_Visibility = Visibility.Collapsed;
	private string lte_IP = "------";
	private string lte_NetworkType = "------";

	private Visibility wifi_Visibility = Visibility.Collapsed;
	private string wifi_IP = "------";
	private string wifi_Info = "------";

	/// <summary>
	/// Shared state between Ping and the two ping helpers: Ping writes it, and PingCloud and
	/// PingLocal read it instead of taking a serial parameter.
	/// </summary>
	private string deviceSn;

	public NetworkViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
	{
		this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
		this.logger = logger;
	}

	/// <summary>
	/// Every property below follows the same pattern: the backing field is changed only through
	/// BaseViewModel.SetProperty.
	/// </summary>
	public string ServerConnectionStatus_Fenrinix
	{
		get => serverConnectionStatus_Fenrinix;
		set => SetProperty(ref serverConnectionStatus_Fenrinix, value);
	}

	public Color ServerConnectionStatus_Fenrinix_Color
	{
		get => serverConnectionStatus_Fenrinix_Color;
		set => SetProperty(ref serverConnectionStatus_Fenrinix_Color, value);
	}

	public Visibility FenrinixCloudDelayVisibility
	{
		get => fenrinixCloudDelayVisibility;
		set => SetProperty(ref fenrinixCloudDelayVisibility, value);
	}

	public string FenrinixCloudDelay
	{
		get => fenrinixCloudDelay;
		set => SetProperty(ref fenrinixCloudDelay, value);
	}

	public string ServerConnectionStatus_Private
	{
		get => serverConnectionStatus_Private;
		set => SetProperty(ref serverConnectionStatus_Private, value);
	}

	public Color ServerConnectionStatus_Private_Color
	{
		get => serverConnectionStatus_Private_Color;
		set => SetProperty(ref serverConnectionStatus_Private_Color, value);
	}

	public Visibility PrivateCloudDelayVisibility
	{
		get => privateCloudDelayVisibility;
		set => SetProperty(ref privateCloudDelayVisibility, value);
	}

	public string PrivateCloudDelay
	{
		get => privateCloudDelay;
		set => SetProperty(ref privateCloudDelay, value);
	}

	public string NetworkType
	{
		get => networkType;
		set => SetProperty(ref networkType, value);
	}

	public Visibility Wan_Visibility
	{
		get => wan_Visibility;
		set => SetProperty(ref wan_Visibility, value);
	}

	public string Wan_IP
	{
		get => wan_IP;
		set => SetProperty(ref wan_IP, value);
	}

	public Visibility Lte_Visibility
	{
		get => lte_Visibility;
		set => SetProperty(ref lte_Visibility, value);
	}

	public string Lte_IP
	{
		get => lte_IP;
		set => SetProperty(ref lte_IP, value);
	}

	public string Lte_NetworkType
	{
		get => lte_NetworkType;
		set => SetProperty(ref lte_NetworkType, value);
	}

	public int Lte_SignalStrength
	{
		get => lte_SignalStrength;
		set => SetProperty(ref lte_SignalStrength, value);
	}

	public Visibility Wifi_Visibility
	{
		get => wifi_Visibility;
		set => SetProperty(ref wifi_Visibility, value);
	}

	public string Wifi_IP
	{
		get => wifi_IP;
		set => SetProperty(ref wifi_IP, value);
	}

	public string Wifi_Info
	{
		get => wifi_Info;
		set => SetProperty(ref wifi_Info, value);
	}

	public int Wifi_SignalStrength
	{
		get => wifi_SignalStrength;
		set => SetProperty(ref wifi_SignalStrength, value);
	}

	/// <summary>
	/// The getter builds a new command object each time it is read. The binding's parameter reaches
	/// Ping as obj and must be "c" or "p" for anything to be written.
	/// </summary>
	public ICommand PingCommand => new AnotherCommandImplementation(Ping);

	/// <summary>
	/// Blocks the calling thread with GetAwaiter().GetResult() until the dialog task ends.
	/// LoadPanel runs synchronously inside the lambda, which then returns a completed task. If no
	/// connectable device is selected, nothing runs and the panel is not cleared.
	/// </summary>
	void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
	{
		if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType,
			    out var tag, out var isOnline))
			Application
				.Current.ShowProgressDialogTask(() =>
				{
					LoadPanel(noClean, _sn, devType, tag, isOnline);
					return Task.CompletedTask;
				}, otherException: ex =>
				{
					// Turns the error into a localized message. A match failure shows the command.
					// A type failure shows the command and the raw reply with its trailing CR and
					// LF trimmed. Any other exception shows its own Message.
					return ex switch
					{
						AtResultNotMatchedException _ex => string.Format(
							Application.Current.FindResourceSafe("Msg_AT_Command_Result_Match_Error").ToString(),
							_ex.Cmd),
						AtResultTypeMatchException _ex => string.Format(
							Application.Current.FindResourceSafe("Msg_AT_Command_Result_Type_Invalid").ToString(),
							_ex.Cmd,
							_ex.ATCommandResult.Raw.Trim('\r', '\n')),
						_ => ex.Message
					};
				}, exception: (ex, errorMessage) =>
				{
					// errorMessage is appended directly after "failed!" with no separator.
					logger.Error("Send AT command failed!" + errorMessage, ex, nameof(NetworkViewModel));
				}, showError: showError, showProgress: showProgress).ConfigureAwait(false)
				.GetAwaiter().GetResult();
	}

	/// <summary>
	/// The load runs on a pool thread so the caller is not blocked. It passes noClean false, so the
	/// panel is always cleared first, and ShowWhenThrowError reports any failure. The continuation
	/// calls fin through Application.Current.Invoke whether the task faulted, no device was
	/// selected, or the load succeeded.
	/// </summary>
	void ICategoryViewModel.Active(Action fin)
	{
		Task.Run(() =>
		{
			// Blocks the pool thread for one second before the current selection is read.
			Task.Delay(1000).Wait();
			if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType,
				    out var tag, out var isOnline))
			{
				Application.Current.ShowWhenThrowError(() => { LoadPanel(false, _sn, devType, tag, isOnline); });
			}
		}).ContinueWith(t =>
		{
			Application.Current.Invoke(fin);
		});
	}

	void ICategoryViewModel.Deactivate()
	{
	}

	/// <summary>
	/// Clearing comes before the online check, so an offline device still ends with an empty panel
	/// unless noClean is set. isOnline null counts as online. Node types other than Device and
	/// LocalDevice are only cleared.
	/// </summary>
	private void LoadPanel(bool noClean, string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
	{
		if (!noClean)
		{
			ClearPanel();
		}

		if (isOnline.HasValue && !isOnline.Value)
		{
			return;
		}

		if (devType == DevTreeNodeType.Device)
		{
			// For Device nodes, tag must be a Dev, or the cast throws InvalidCastException. An
			// OnlineStatus of exactly 1 becomes the true flag.
			var _tag = (Dev)tag;
			LoadCloudDevInfo(_tag.OnlineStatus == 1, _sn, _tag.Mac);
		}
		else if (devType == DevTreeNodeType.LocalDevice)
		{
			// For LocalDevice nodes, tag must be a DiscoveredDevice.
			var _tag = (DiscoveredDevice)tag;
			LoadLocalDevInfo(_tag.Ver, _sn, _tag.MAC);
		}
	}

	/// <summary>
	/// Both _Color properties are left out here. They keep their last value, for example Green,
	/// while the status strings return to empty.
	/// </summary>
	private void ClearPanel()
	{
		ServerConnectionStatus_Fenrinix = "";
		FenrinixCloudDelayVisibility = Visibility.Collapsed;
		FenrinixCloudDelay = null;

		ServerConnectionStatus_Private = "";
		PrivateCloudDelayVisibility = Visibility.Collapsed;
		PrivateCloudDelay = null;

		NetworkType = "------";

		Wan_Visibility = Visibility.Collapsed;
		Wan_IP = "------";

		Lte_Visibility = Visibility.Collapsed;
		Lte_IP = "------";
		Lte_NetworkType = "------";
		Lte_SignalStrength = 0;

		Wifi_Visibility = Visibility.Collapsed;
		Wifi_IP = "------";
		Wifi_Info = "------";
		Wifi_SignalStrength = 0;
	}

	/// <summary>
	/// Sends get_clouds and get_netmode in one cloud call with a 5 second timeout and blocks until
	/// it returns. Each reply is then found by its command text. The localized "not found" message,
	/// formatted with a short name such as "netmode", is handed to MatchResult along with a label.
	/// </summary>
	private void LoadCloudDevInfo(bool onlineStatus, string sn, string mac)
	{
		string getCloudsIndex = ATCmdIndex.Get("get_clouds", "plcnet510").ToCmd();
		string getNetModeCmd = ATCmdIndex.Get("get_netmode", "plcnet510").ToCmd();
		MqttA_ATResult[] _atResult = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, getCloudsIndex, getNetModeCmd).ConfigureAwait(false).GetAwaiter().GetResult();
		ATCommandResult commandResult =
			_atResult.MatchResult(getNetModeCmd, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "netmode"), "get netmode");
		// The first query value is shown verbatim as the network type.
		this.NetworkType = commandResult.QueryResults[0];

		var cloudResult = _atResult.MatchResult(getCloudsIndex, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "clouds"),"get clouds");
		// Index 0 is the Fenrinix cloud flag and index 1 is the private cloud flag. Only the exact
		// string "1" sets the icon and turns it green. Any other value leaves whatever was there
		// before, which is the cleared state unless noClean was passed.
		if (cloudResult.QueryResults[0] == "1")
		{
			// The same fixed string literal is written to both status properties in both loaders;
			// the cleared value is "".
			ServerConnectionStatus_Fenrinix =
				"M22.785004,8.4599915L13.740021,17.51001 9.2100067,12.980011 6.2000122,16 13.740021,23.545013 25.804993,11.480011z M16,0C24.834991,0 32,7.1700134 32,16 32,24.834991 24.834991,32 16,32 7.1699982,32 0,24.834991 0,16 0,7.1700134 7.1699982,0 16,0z";
			ServerConnectionStatus_Fenrinix_Color = Colors.Green;
		}

		//ServerConnectionStatus_Private
		if (cloudResult.QueryResults[1] == "1")
		{
			ServerConnectionStatus_Private =
				"M22.785004,8.4599915L13.740021,17.51001 9.2100067,12.980011 6.2000122,16 13.740021,23.545013 25.804993,11.480011z M16,0C24.834991,0 32,7.1700134 32,16 32,24.834991 24.834991,32 16,32 7.1699982,32 0,24.834991 0,16 0,7.1700134 7.1699982,0 16,0z";
			ServerConnectionStatus_Private_Color = Colors.Green;
		}
	}

	/// <summary>
	/// Same command pair as LoadCloudDevInfo, but sent over the local socket channel. Here the
	/// clouds reply is read before the netmode reply, the reverse of the cloud path.
	/// </summary>
	private void LoadLocalDevInfo(string ver, string sn, string mac)
	{
		string getCloudsIndex = ATCmdIndex.Get("get_clouds", "plcnet510").ToCmd();
		string getNetModeCmd = ATCmdIndex.Get("get_netmode", "plcnet510").ToCmd();
		MqttA_ATResult[] _atResult = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, getCloudsIndex, getNetModeCmd).ConfigureAwait(false).GetAwaiter().GetResult();
		ATCommandResult cloudResult = _atResult.MatchResult(getCloudsIndex, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "clouds"),"get clouds");
		if (cloudResult.QueryResults[0] == "1")
		{
			ServerConnectionStatus_Fenrinix =
				"M22.785004,8.4599915L13.740021,17.51001 9.2100067,12.980011 6.2000122,16 13.740021,23.545013 25.804993,11.480011z M16,0C24.834991,0 32,7.1700134 32,16 32,24.834991 24.834991,32 16,32 7.1699982,32 0,24.834991 0,16 0,7.1700134 7.1699982,0 16,0z";
			ServerConnectionStatus_Fenrinix_Color = Colors.Green;
		}

		//ServerConnectionStatus_Private
		if (cloudResult.QueryResults[1] == "1")
		{
			ServerConnectionStatus_Private =
				"M22.785004,8.4599915L13.740021,17.51001 9.2100067,12.980011 6.2000122,16 13.740021,23.545013 25.804993,11.480011z M16,0C24.834991,0 32,7.1700134 32,16 32,24.834991 24.834991,32 16,32 7.1699982,32 0,24.834991 0,16 0,7.1700134 7.1699982,0 16,0z";
			ServerConnectionStatus_Private_Color = Colors.Green;
		}

		//网络模式
		ATCommandResult netModeResult =
			_atResult.MatchResult(getNetModeCmd, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "netmode"), "get netmode");
		NetworkType = netModeResult.QueryResults[0];
	}


	/// <summary>
	/// Dispatches on the reported mode: "wan", "lte" or "wifi" load that section, and any other
	/// value throws InvalidOperationException. Type 0 selects the cloud loaders and 1 the local
	/// ones; any other type does nothing. The local functions capture sn and type.
	/// </summary>
	[Obsolete("暂时去掉")]
	private async Task LoadNetworkTypePanel(string sn, string networkType, int type)
	{
		switch (networkType)
		{
			case "wan":
				await LoadWANPanel();
				break;
			case "lte":
				await LoadLTEPanel();
				break;
			case "wifi":
				await LoadWIFIPanel();
				break;
			default:
				throw new InvalidOperationException("Invalid AT cmd result！");
		}

		return;

		async Task LoadWANPanel()
		{
			if (type == 0)
				await LoadCloudWANPanel(sn);
			else if (type == 1)
				await LoadLocalWANPanel(sn);
		}

		async Task LoadLTEPanel()
		{
			if (type == 0)
				await LoadCloudLTePanel(sn);
			else if (type == 1)
				await LoadLocalLTePanel(sn);
		}

		async Task LoadWIFIPanel()
		{
			if (type == 0)
				await LoadCloudWIFIPanel(sn);
			else if (type == 1)
				await LoadLocalWIFIPanel(sn);
		}
	}

	/// <summary>
	/// Declared async void, so it cannot be awaited. Errors are handled only through the dialog's
	/// callbacks. deviceSn is set before the offline check, so it follows the selection even when
	/// the ping is skipped. obj must be non-null because ToString() is called on it.
	/// </summary>
	private async void Ping(object obj)
	{
		if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType,
			    out var tag, out var isOnline))
		{
			deviceSn = _sn;
			if (isOnline.HasValue && !isOnline.Value)
			{
				return;
			}

			await Application.Current.ShowProgressDialogTask(async () =>
				{
					if (devType == DevTreeNodeType.Device)
					{
						// The cast checks that tag is a Dev and throws otherwise; _tag itself is
						// not read.
						var _tag = (Dev)tag;
						// "c" selects the Fenrinix cloud and "p" the private cloud; see PingCloud.
						await PingCloud(obj.ToString());
					}
					else if (devType == DevTreeNodeType.LocalDevice)
					{
						var _tag = (DiscoveredDevice)tag;
						await PingLocal(obj.ToString());
					}
				}, otherException: ex =>
				{
					return ex switch
					{
						AtResultNotMatchedException _ex => string.Format(
							Application.Current.FindResourceSafe("Msg_AT_Command_Result_Match_Error").ToString(),
							_ex.Cmd),
						AtResultTypeMatchException _ex => string.Format(
							Application.Current.FindResourceSafe("Msg_AT_Command_Result_Type_Invalid").ToString(),
							_ex.Cmd,
							_ex.ATCommandResult.Raw.Trim('\r', '\n')),
						_ => ex.Message
					};
				}, exception: (ex, errorMessage) =>
				{
					logger.Error("Send AT command failed!" + errorMessage, ex, nameof(NetworkViewModel));
				}, showError: true, showProgress: true);
		}
	}


	private async Task<string> LoadCloudDelay(string sn)
	{
		string getCloudDelay = ATCmdIndex.Get("get_pingsvr", "plcnet510").ToCmd(PING_HOST);
		var (result, commandResult, error) = await deviceManager.TrySendCloudATCmdParseRaw(sn, getCloudDelay, TimeSpan.FromSeconds(10),encoding).ConfigureAwait(false);
		if (result)
		{
			//获取到的数据：+PINGSVR:www.baidu.com,41  目前通用设备对接库无法过滤掉。
			if (commandResult.QueryResults[0].StartsWith("+PINGSVR:"))
			{
				return commandResult.QueryResults[0].Substring("+PINGSVR:".Length);
			}
			else
			{
				return commandResult.QueryResults[0];
			}
		}
		else
		{
			throw new Exception("get pingsvr " + error.Message, error);
		}
	}
	
	/// <summary>
	/// The three _Visibility setters make only the WAN section visible before the IP is read.
	/// </summary>
	[Obsolete("暂时去掉")]
	private async Task LoadCloudWANPanel(string sn)
	{
		Wan_Visibility = Visibility.Visible;
		Lte_Visibility = Visibility.Collapsed;
		Wifi_Visibility = Visibility.Collapsed;
		//读取IP
		string? getIPCmd = ATCmdIndex.Get("get_ip", "plcnet510").ToCmd();
		var atResult = await deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, getIPCmd);
		ATCommandResult commandResult = atResult.MatchResult(getIPCmd, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "ip"), "get ip");
		
		Wan_IP = commandResult.QueryResults[0];
	}
	
	/// <summary>
	/// IP, LTE mode and LTE signal go in one round trip, and each reply is matched separately.
	/// int.Parse on the signal reply turns "23" into 23; a non-numeric or out-of-range reply throws
	/// instead.
	/// </summary>
	[Obsolete("暂时去掉")]
	private async Task LoadCloudLTePanel(string sn)
	{
		Wan_Visibility = Visibility.Collapsed;
		Lte_Visibility = Visibility.Visible;
		Wifi_Visibility = Visibility.Collapsed;
		//读取IP
		string? getIPCmd = ATCmdIndex.Get("get_ip", "plcnet510").ToCmd();
		//读取LTE互联网络模式
		string? getLTEModeCmd = ATCmdIndex.Get("get_ltemode", "plcnet510").ToCmd();
		//读取LTE网络强度
		string? getLTESigCmd = ATCmdIndex.Get("get_ltesig", "plcnet510").ToCmd();
		var atResult = await deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, getIPCmd, getLTEModeCmd, getLTESigCmd);
		{
			ATCommandResult commandResult = atResult.MatchResult(getIPCmd, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "ip"), "get ip");
			Lte_IP = commandResult.QueryResults[0];
		}

		{
			ATCommandResult commandResult = atResult.MatchResult(getLTEModeCmd,
				string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "ltemode"), "get ltemode");
			Lte_NetworkType = commandResult.QueryResults[0];
		}

		{
			ATCommandResult commandResult = atResult.MatchResult(getLTESigCmd,
				string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "ltesig"), "get ltesig");
			Lte_SignalStrength = int.Parse(commandResult.QueryResults[0]);
		}
	}
	
	/// <summary>
	/// Same as the LTE loader, but for WiFi: get_wslk fills Wifi_Info, and get_wsig is parsed with
	/// int.Parse into Wifi_SignalStrength.
	/// </summary>
	[Obsolete("暂时去掉")]
	private async Task LoadCloudWIFIPanel(string sn)
	{
		Wan_Visibility = Visibility.Collapsed;
		Lte_Visibility = Visibility.Collapsed;
		Wifi_Visibility = Visibility.Visible;
		//读取IP
		string? getIPCmd = ATCmdIndex.Get("get_ip", "plcnet510").ToCmd();
		//读取WIFI握手模式
		string? getWSLKModeCmd = ATCmdIndex.Get("get_wslk", "plcnet510").ToCmd();
		//读取WIFI网络强度
		string? getWSIGCmd = ATCmdIndex.Get("get_wsig", "plcnet510").ToCmd();
		var atResult = await deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, getIPCmd, getWSLKModeCmd, getWSIGCmd);
		{
			ATCommandResult commandResult = atResult.MatchResult(getIPCmd, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "ip"), "get ip");
			Wifi_IP = commandResult.QueryResults[0];
		}
		
		{
			ATCommandResult commandResult = atResult.MatchResult(getWSLKModeCmd, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "wslk"), "get wslk");
			Wifi_Info = commandResult.QueryResults[0];
		}
		
		{
			ATCommandResult commandResult = atResult.MatchResult(getWSIGCmd,
				string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "wsig"), "get wsig");
			Wifi_SignalStrength = int.Parse(commandResult.QueryResults[0]);
		}
	}

	/// <summary>
	/// "c" fills FenrinixCloudDelay and "p" fills PrivateCloudDelay; any other value sends nothing.
	/// </summary>
	private async Task PingCloud(string type)
	{
		if (type == "c")//公共云
		{
			FenrinixCloudDelay = await LoadCloudDelay(deviceSn);
		}
		else if (type == "p")//私有云
		{
		 PrivateCloudDelay = await LoadCloudDelay(deviceSn);
		}
	}


	/// <summary>
	/// Local twin of LoadCloudDelay over the socket channel, with the same prefix stripping. Unlike
	/// the cloud version there is no ConfigureAwait(false), so execution resumes on the captured
	/// context.
	/// </summary>
	private async Task<string> LoadLocalDelay(string sn)
	{
		string getCloudDelay = ATCmdIndex.Get("get_pingsvr", "plcnet510").ToCmd(PING_HOST);
		var (result, commandResult, error) = await deviceManager.TrySendSocketJsonATCmdParseRaw(sn, getCloudDelay, TimeSpan.FromSeconds(10),encoding);
		if (result)
		{
			//获取到的数据：+PINGSVR:www.baidu.com,41  目前通用设备对接库无法过滤掉。
			if (commandResult.QueryResults[0].StartsWith("+PINGSVR:"))
			{
				return commandResult.QueryResults[0].Substring("+PINGSVR:".Length);
			}
			else
			{
				return commandResult.QueryResults[0];
			}
		}
		else 
		{
			throw new Exception("get pingsvr " + error.Message, error);
		}
	}
	
	/// <summary>
	/// Local WAN loader: shows only the WAN section, then reads the IP over the socket channel.
	/// </summary>
	[Obsolete("暂时去掉")]
	private async Task LoadLocalWANPanel(string sn)
	{
		Wan_Visibility = Visibility.Visible;
		Lte_Visibility = Visibility.Collapsed;
		Wifi_Visibility = Visibility.Collapsed;
		//读取IP
		string? getIPCmd = ATCmdIndex.Get("get_ip", "plcnet510").ToCmd();
		var atResult = await deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, getIPCmd);
		ATCommandResult commandResult = atResult.MatchResult(getIPCmd, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "ip"), "get ip");
		Wan_IP = commandResult.QueryResults[0];
	}
	
	/// <summary>
	/// Local LTE loader: the same three queries as LoadCloudLTePanel, sent over the socket channel,
	/// with the same int.Parse rule for the signal value.
	/// </summary>
	[Obsolete("暂时去掉")]
	private async Task LoadLocalLTePanel(string sn)
	{
		Wan_Visibility = Visibility.Collapsed;
		Lte_Visibility = Visibility.Visible;
		Wifi_Visibility = Visibility.Collapsed;
		//读取IP
		string? getIPCmd = ATCmdIndex.Get("get_ip", "plcnet510").ToCmd();
		//读取LTE互联网络模式
		string? getLTEModeCmd = ATCmdIndex.Get("get_ltemode", "plcnet510").ToCmd();
		//读取LTE网络强度
		string? getLTESigCmd = ATCmdIndex.Get("get_ltesig", "plcnet510").ToCmd();
		var atResult = await deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, getIPCmd, getLTEModeCmd, getLTESigCmd);
		{
			ATCommandResult commandResult = atResult.MatchResult(getIPCmd, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "ip"), "get ip");
			Lte_IP = commandResult.QueryResults[0];
		}

		{
			ATCommandResult commandResult = atResult.MatchResult(getLTEModeCmd,
				string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "ltemode"), "get ltemode");
			Lte_NetworkType = commandResult.QueryResults[0];
		}

		{
			ATCommandResult commandResult = atResult.MatchResult(getLTESigCmd,
				string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "ltesig"), "get ltesig");
			Lte_SignalStrength = int.Parse(commandResult.QueryResults[0]);
		}
	}
	
	/// <summary>
	/// Local WiFi loader: the same three queries as LoadCloudWIFIPanel, sent over the socket
	/// channel.
	/// </summary>
	[Obsolete("暂时去掉")]
	private async Task LoadLocalWIFIPanel(string sn)
	{
		Wan_Visibility = Visibility.Collapsed;
		Lte_Visibility = Visibility.Collapsed;
		Wifi_Visibility = Visibility.Visible;
		//读取IP
		string? getIPCmd = ATCmdIndex.Get("get_ip", "plcnet510").ToCmd();
		//读取WIFI握手模式
		string? getWSLKModeCmd = ATCmdIndex.Get("get_wslk", "plcnet510").ToCmd();
		//读取WIFI网络强度
		string? getWSIGCmd = ATCmdIndex.Get("get_wsig", "plcnet510").ToCmd();
		var atResult = await deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, getIPCmd, getWSLKModeCmd, getWSIGCmd);
		{
			ATCommandResult commandResult = atResult.MatchResult(getIPCmd, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "ip"), "get ip");
			Wifi_IP = commandResult.QueryResults[0];
		}
		
		{
			ATCommandResult commandResult = atResult.MatchResult(getWSLKModeCmd, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "wslk"), "get wslk");
			Wifi_Info = commandResult.QueryResults[0];
		}
		
		{
			ATCommandResult commandResult = atResult.MatchResult(getWSIGCmd,
				string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "wsig"), "get wsig");
			Wifi_SignalStrength = int.Parse(commandResult.QueryResults[0]);
		}
	}

	/// <summary>
	/// Same "c" and "p" dispatch as PingCloud, but using LoadLocalDelay for devices found on the
	/// local network.
	/// </summary>
	private async Task PingLocal(string type)
	{
		if (type == "c")//公共云
		{
			FenrinixCloudDelay = await LoadLocalDelay(deviceSn);
		}
		else if (type == "p")//私有云
		{
			PrivateCloudDelay = await LoadLocalDelay(deviceSn);
		}
	}
}
