namespace CyroTo.UI.Wpf.Mvvm
{
    /// <summary>
    /// A view model with no state, for views that need a BaseViewModel but bind nothing.
    /// </summary>
    public class EmptyViewModel : BaseViewModel
    {
    }
}
