using System;
using System.Windows.Input;

namespace WelneLia.Helpers
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;
        private EventHandler _raised;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Follows CommandManager.RequerySuggested, so WPF asks again after input; handlers added
        /// here are also raised at once by RaiseCanExecuteChanged.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                _raised += value;
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                _raised -= value;
                CommandManager.RequerySuggested -= value;
            }
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);

        /// <summary>
        /// Raises CanExecuteChanged directly, without touching WPF.
        /// </summary>
        public void RaiseCanExecuteChanged() => _raised?.Invoke(this, EventArgs.Empty);
    }
}
