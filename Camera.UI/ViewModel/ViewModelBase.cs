using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using Camera.Common;
using Camera.UI.View;
using log4net;
using Theming.Common;

namespace Camera.UI.ViewModel
{
    /// <summary>
    /// Base of the view models: the factory, theme and settings they read, property change
    /// notification, the busy flag, and errors shown to the user and logged.
    /// </summary>
    public abstract class ViewModelBase : DisposableBase, INotifyPropertyChanged
    {
        private bool isBusy;

        protected ViewModelBase()
        {
            Log = LogManager.GetLogger(GetType());
        }

        protected ViewModelBase(IFactory factory)
            : this()
        {
            Factory = factory;
            Theme = factory.Resolve<IThemeProvider>().Theme;
            Settings = factory.Resolve<ICameraSettings>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IFactory Factory { get; private set; }

        public AppTheme Theme { get; private set; }

        public ICameraSettings Settings { get; private set; }

        protected ILog Log { get; private set; }

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (isBusy == value)
                    return;
                isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        /// <summary>
        /// Runs the function on the UI thread (at once when already there or when there is no
        /// application). Without wait it is only queued and default(T) is returned.
        /// </summary>
        public T RunFromMainThread<T>(Func<T> func, bool wait = true)
        {
            return RunFromMainThreadStatic(func, wait);
        }

        public static T RunFromMainThreadStatic<T>(Func<T> func, bool wait = true)
        {
            var application = Application.Current;
            var dispatcher = application == null ? null : application.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                return func();
            if (wait)
                return dispatcher.Invoke(func);
            dispatcher.BeginInvoke(func);
            return default(T);
        }

        /// <summary>
        /// Runs the action with IsBusy set; an exception is shown and logged.
        /// </summary>
        protected void WrapWithBusyAndExecute(Action action)
        {
            IsBusy = true;
            try
            {
                action();
            }
            catch (Exception exception)
            {
                ShowAndLogError(exception);
            }
            finally
            {
                IsBusy = false;
            }
        }

        protected void ShowAndLogError(Exception exception)
        {
            ShowAndLogError(exception.Message, exception);
        }

        protected void ShowAndLogError(string message, Exception exception)
        {
            Log.Error(message, exception);
            DialogService.Show(message, Theme == null ? null : Theme.Title, MessageBoxButton.OK);
        }

        protected void ShowAndLogInfo(string message)
        {
            Log.Info(message);
            DialogService.Show(message, Theme == null ? null : Theme.Title, MessageBoxButton.OK);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            var member = property.Body as MemberExpression;
            OnPropertyChanged(member == null ? null : member.Member.Name);
        }
    }
}
