/*
 * An empty view model. The version window can bind only to what BaseViewModel provides.
 */
namespace CalleVia.ViewModels;

using CyroTo.UI.Wpf.Mvvm;

public class VersionWindowViewModel : BaseViewModel
{
}
