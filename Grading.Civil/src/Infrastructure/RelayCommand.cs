using System;
using System.Windows.Input;

namespace Obbeto.Civil.Infrastructure
{
    /// <summary>Команда на делегатах; доступность перепроверяется по CommandManager WPF.</summary>
    public sealed class RelayCommand : ICommand
    {
        readonly Action<object?> _execute;
        readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            _execute = _ => execute();
            _canExecute = _ => canExecute();
        }

        /// <summary>
        /// Without a predicate the command is always available.
        /// </summary>
        public RelayCommand(Action<object?> execute) => _execute = execute;

        /// <summary>
        /// Subscriptions go to CommandManager.RequerySuggested, so availability is rechecked on WPF
        /// input and focus changes rather than on demand.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => _execute(parameter);
    }
}
