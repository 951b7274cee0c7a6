using System;
using System.Threading.Tasks;
using System.Windows.Input;
using log4net;

namespace Camera.UI
{
    /// <summary>
    /// A command whose body runs on a pool thread, so the UI stays responsive; an exception of the
    /// body is logged.
    /// </summary>
    public class AsyncDelegateCommand : ICommand
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AsyncDelegateCommand));

        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public AsyncDelegateCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            if (execute == null)
                throw new ArgumentNullException(nameof(execute));
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        void ICommand.Execute(object parameter)
        {
            Execute(parameter);
        }

        /// <summary>
        /// Starts the body off the UI thread; the returned task ends when the body does.
        /// </summary>
        public Task Execute(object parameter)
        {
            return Task.Run(() =>
            {
                try
                {
                    execute(parameter);
                }
                catch (Exception exception)
                {
                    Log.Error("A command failed.", exception);
                }
            });
        }
    }
}
