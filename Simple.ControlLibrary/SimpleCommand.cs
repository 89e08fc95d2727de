using System;
using System.Windows.Input;

namespace Simple.ControlLibrary
{
    /// <summary>A command made of two delegates.</summary>
    public sealed class SimpleCommand : ICommand
    {
        /// <summary>Whether the command can run; null means always.</summary>
        public Predicate<object> CanExecuteDelegate { get; set; }

        /// <summary>What the command does.</summary>
        public Action<object> ExecuteDelegate { get; set; }

        /// <summary>
        /// Raised when WPF asks its controls to query their commands again. Only a WPF control
        /// subscribes, so code that runs without WPF never touches the command manager.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => CanExecuteDelegate == null || CanExecuteDelegate(parameter);

        public void Execute(object parameter) => ExecuteDelegate?.Invoke(parameter);
    }
}
