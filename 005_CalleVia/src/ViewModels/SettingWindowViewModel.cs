/*
 * Backs the main settings dialog. The constructor reads the proxy settings and current language
 * from the JSON configs, blocking on each async read. Confirm applies the chosen language and
 * saves it to config.json. It then publishes SettingChangedEvent through the Prism event
 * aggregator so subscribers can react, and closes the window. The proxy values are shown but not
 * saved.
 */
namespace CalleVia.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using CyroTo.Configurations;
using CyroTo.Models;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;

public class SettingWindowViewModel : BaseViewModel
{
    private readonly ConfigHelper configHelper;
    private bool proxyEnable;

    private string httpProxy;

    private int langSelectedIndex;
    private readonly SettingChangedEvent eventType;

    public SettingWindowViewModel(ConfigHelper configHelper, Prism.Events.IEventAggregator eventAggregator)
    {
        this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
        _ = this.configHelper.GetJsonFileConfigAsync<InternalConfig>("config").GetAwaiter().GetResult();
        var proxyConfig = this.configHelper.GetJsonFileConfigAsync<ProxyConfig>("proxy").GetAwaiter().GetResult();
        this.ProxyEnable = proxyConfig?.ProxyEnable ?? false;
        // Null when there is no proxy config or it has no Http value.
        this.HttpProxy = proxyConfig?.Http?.ToString();
        this.Languages =
        [
            new LangPiar() { Name = "en", DisplayName = "English" },
            new LangPiar() { Name = "zh-CN", DisplayName = "中文" },
        ];
        var lang = this.configHelper.GetJsonFileConfigAsync<InternalConfig>("config").GetAwaiter().GetResult().Lang;
        // First throws if the configured Lang is null or matches neither entry. For example, "en"
        // gives index 0.
        this.langSelectedIndex = this.Languages.IndexOf(this.Languages.First(i => i.Name.Equals(lang)));
        // eventAggregator is not null-checked. A null argument fails here, after both configs have
        // already been read.
        this.eventType = eventAggregator.GetEvent<SettingChangedEvent>();
    }

    public ICommand ConfirmCommand => new AnotherCommandImplementation(this.Confirm);

    public bool ProxyEnable
    {
        get => this.proxyEnable;
        set => this.SetProperty(ref this.proxyEnable, value);
    }

    public string HttpProxy
    {
        get => this.httpProxy;
        set => this.SetProperty(ref this.httpProxy, value);
    }

    public int LangSelectedIndex
    {
        get => this.langSelectedIndex;

        set => this.SetProperty(ref this.langSelectedIndex, value);
    }

    public ObservableCollection<LangPiar> Languages { get; set; }

    private async void Confirm(object obj)
    {
        // A parameter that is not a Window throws InvalidCastException before the language
        // changes.
        _ = (Window)obj;

        var lang = this.Languages[this.langSelectedIndex].Name;
        ((App)Application.Current).SetLanguage(lang);
        // The save is awaited before publishing, so subscribers that reread the config see the new
        // Lang.
        await this.configHelper.SaveJsonFileConfigAsync<InternalConfig>(
            "config",
            o => o.Lang = lang,
            "config.json",
            () => new JObject { { "lang", lang } },
            null);
        // The event carries no data, and the window closes only after publishing.
        this.eventType.Publish(new SettingChangedEventArgs());
        (obj as Window)?.Close();
    }
}
