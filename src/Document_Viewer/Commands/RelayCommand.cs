using System;
using System.Windows.Input;

namespace Document_Viewer.Commands
{
    /// <summary>
    /// An ICommand over a delegate, with an optional can-execute check. Nothing asks the commands
    /// to be queried again, so CanExecuteChanged is never raised and WPF's CommandManager is not
    /// needed.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        /// <summary>A command that ignores its parameter.</summary>
        public RelayCommand(Action execute, Func<bool>? canExecute = null)
            : this(_ => execute(), canExecute == null ? null : _ => canExecute())
        {
        }

        /// <summary>A command that receives the binding's CommandParameter.</summary>
        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged { add { } remove { } }

        /// <summary>Without a can-execute check the command is always enabled.</summary>
        public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object? parameter) => _execute(parameter);
    }
}
