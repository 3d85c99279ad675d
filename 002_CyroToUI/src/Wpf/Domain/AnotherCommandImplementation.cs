using System;
using System.Windows.Input;

namespace CyroTo.UI.Wpf.Domain
{
    /// <summary>
    /// ICommand over a delegate. Without canExecute the command can always execute; with it,
    /// WPF asks again whenever the CommandManager requeries.
    /// </summary>
    public class AnotherCommandImplementation : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public AnotherCommandImplementation(Action<object> execute)
            : this(execute, null)
        {
        }

        public AnotherCommandImplementation(Action<object> execute, Func<object, bool> canExecute)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute ?? (_ => true);
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => canExecute(parameter);

        public void Execute(object parameter) => execute(parameter);
    }
}
