using System;
using System.Windows.Input;

namespace BatchLayoutGeneratorPro.Infrastructure
{
    /// <summary>
    /// Standard ICommand built on System.Windows.Input / WPF primitives only
    /// (no AutoCAD types).
    /// </summary>
    /// <remarks>
    /// <para>Exception handling: any exception thrown by the callback propagates
    /// out of <see cref="Execute"/>; callers who want to handle errors gracefully
    /// should do their own try/catch, logging and notification.
    /// </para>
    /// </remarks>
    public sealed class RelayCommand : ICommand
    {
        /// <summary>
        /// The execute callback is required; the constructor rejects null.
        /// </summary>
        private readonly Action<object?> _execute;
        private readonly Predicate<object?>? _canExecute;

        /// <summary>
        /// Hooked to <see cref="CommandManager.RequerySuggested"/>; raised whenever WPF
        /// requeries commands or <see cref="RaiseCanExecuteChanged"/> is called.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            // This forwards to WPF's global RequerySuggested, which holds handlers weakly. A
            // subscriber that keeps no other reference to its handler can stop receiving the
            // event.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// Creates a command. <paramref name="execute"/> is invoked with the
        /// CommandParameter (or null if unset) bound from the XAML Button.
        /// An optional predicate controls whether the command can execute—if null,
        /// the command can always execute.
        /// </summary>
        public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
        {
            // A command with nothing to run is an integration error, so null fails at construction
            // rather than on first click.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Returns the predicate's result, or true when no predicate was supplied.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        /// <summary>
        /// Calls the bound callback with the supplied parameter. Exceptions propagate to the caller.
        /// </summary>
        public void Execute(object? parameter) => _execute(parameter);

        /// <summary>
        /// Asks WPF to requery CanExecute for all commands.
        /// </summary>
        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
