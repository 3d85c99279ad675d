// Stands in for AsyncAwaitBestPractices.MVVM's AsyncCommand and AsyncCommand<T> (constructed with the execute function
// only): an ICommand that starts the function with SafeFireAndForget and can always execute.
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace AsyncAwaitBestPractices.MVVM
{
    public class AsyncCommand : ICommand
    {
        private readonly Func<Task> execute;

        public AsyncCommand(Func<Task> execute)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute().SafeFireAndForget();
    }

    public class AsyncCommand<T> : ICommand
    {
        private readonly Func<T, Task> execute;

        public AsyncCommand(Func<T, Task> execute)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute((T)parameter).SafeFireAndForget();
    }
}
