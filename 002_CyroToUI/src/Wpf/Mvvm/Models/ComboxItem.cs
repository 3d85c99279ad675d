namespace CyroTo.UI.Wpf.Mvvm.Models
{
    /// <summary>
    /// A combo box entry: the value stored and the name shown.
    /// </summary>
    public class ComboxItem<T>
    {
        public T Value { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// A combo box entry whose caption may change (language switch) while it is shown.
    /// </summary>
    public class ComboxItemViewModel<T> : BaseViewModel
    {
        private T id;
        private string caption;
        private object tag;

        public T Id { get => id; set => SetProperty(ref id, value); }

        public string Caption { get => caption; set => SetProperty(ref caption, value); }

        public object Tag { get => tag; set => SetProperty(ref tag, value); }
    }
}
