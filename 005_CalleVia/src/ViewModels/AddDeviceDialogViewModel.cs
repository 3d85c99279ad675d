/*
 * View model for a dialog that picks a device group and then a device template from the cloud API.
 * Loading fills Groups. Choosing a group runs ChangeGroup through the SelectedGroup setter, which
 * resolves the group's project via SelectedProject and fills Templates for it. Failures in either
 * step are logged and shown in a message box rather than propagated.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using CyroTo;
using CyroTo.Abstractions;
using CyroTo.CloudAPIs;
using CyroTo.Models.APIResult;
using CyroTo.UI;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;

using CalleVia.Internals;

namespace CalleVia.ViewModels;

public class AddDeviceDialogViewModel : BaseViewModel
{
    private const string LOG_GROUP = nameof(AddDeviceDialogViewModel);
    private readonly IUserManager userManager;
    private readonly CloudAPI cloudAPI;
    private readonly ISimpleLogger logger;

    public string name;
    public bool cloudConfiguration;

    public AddDeviceDialogViewModel(IUserManager userManager, CloudAPI cloudAPI, ISimpleLogger logger)
    {
        this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
        this.cloudAPI = cloudAPI ?? throw new ArgumentNullException(nameof(cloudAPI));
        this.logger = logger;
    }

    public string Name
    {
        get => name;
        set => SetProperty(ref name, value);
    }

    private long selectedGroup;
    private long selectedTemplate;
    private ObservableCollection<ComboxItemViewModel<long>> groups;
    private ObservableCollection<ComboxItemViewModel<long>> templates;

    public ObservableCollection<ComboxItemViewModel<long>> Groups {
        get => groups;
        set => SetProperty(ref groups, value);
    }

    public bool CloudConfiguration
    {
        get => cloudConfiguration;
        set => SetProperty(ref cloudConfiguration, value);
    }

    public ObservableCollection<ComboxItemViewModel<long>> Templates {
        get => templates;
        set => SetProperty(ref templates, value);
    }

    public long SelectedGroup
    {
        get => selectedGroup;
        // ChangeGroup is passed as the change callback, so a new group selection reloads the
        // template list.
        set => SetProperty(ref selectedGroup, value, ChangeGroup);
    }

    public long SelectedTemplate
    {
        get => selectedTemplate;
        set => SetProperty(ref selectedTemplate, value);
    }

    public ICommand LoadedCommand => new AnotherCommandImplementation(Loaded);

    /// <summary>
    /// Finds the combo item for the selected group and reads the project id from its Group tag. It
    /// yields 0 when groups are not loaded, nothing matches or the tag is not a Group, and
    /// SingleOrDefault throws if two items share the selected id.
    /// </summary>
    public long SelectedProject 
    {
        get
        {
            var group = groups?.SingleOrDefault(i => i.Id == selectedGroup)?.Tag;
            return  (group as CyroTo.Models.APIResult.Group)!?.ProjectId ?? 0;
        }
    }

    /// <summary>
    /// Runs as async void from the command, so its exceptions must be caught here; no caller awaits
    /// it.
    /// </summary>
    private async void Loaded(object obj)
    {
        try
        {
            var projs = await cloudAPI.GetAllProjectsAsync(userManager.CurrentUser.UToken);
            // Each group is paired with the project whose id equals its ParentId, falling back to
            // the enclosing project p. With project North and group Lobby the caption is
            // "(North)Lobby", while the item id and tag come from the group itself.
            var groups = (await cloudAPI.GetAllProjectsAndGroupsAsync(userManager.CurrentUser.UToken))
                .MergeGroupToList()
                .List
                .SelectMany(p => p.GroupList.Select(g =>
                    (g, proj: projs.List.SingleOrDefault(i => i.Id == g.ParentId) ?? p)
                ))
                .Select(i => new ComboxItemViewModel<long>
                {
                    Caption = $"({i.proj.ProjectName}){i.g.Title}",
                    Id = i.g.Id,
                    Tag = i.g
                });
            
            Groups = new ObservableCollection<ComboxItemViewModel<long>>(groups);
        }
        catch (Exception e)
        {
            logger.Error($"{nameof(Loaded)} failed!", e, LOG_GROUP);
            Application.Current.ShowMainWindowsMessageBox(e.GetFriendlyError());
        }
    }

    private async void ChangeGroup()
    {
        // Ids of zero or below mean no real selection, so no request is made.
        if (selectedGroup <= 0)
            return;

        try
        {
            var templ = await cloudAPI.GetAllDeviceTempl(userManager.CurrentUser.UToken, SelectedProject);
            var templateBinding = templ.List.Select(i => new ComboxItemViewModel<long>
            {
                Caption = i.TemplateName,
                Id = i.Id,
                Tag = i
            });
            
            // Templates is assigned inside Application.Current.Invoke, and because the Select is
            // lazy, the projection of the template list also runs inside that call.
            Application.Current.Invoke(() => Templates = new ObservableCollection<ComboxItemViewModel<long>>(templateBinding));
        }
        catch (Exception e)
        {
            logger.Error($"{nameof(ChangeGroup)} failed!", e, LOG_GROUP);
            Application.Current.ShowMainWindowsMessageBox(e.GetFriendlyError());
        }
    }
}
