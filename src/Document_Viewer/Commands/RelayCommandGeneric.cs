using System;

namespace Document_Viewer.Commands
{
    /// <summary>
    /// A RelayCommand whose parameter is typed; a parameter that is not a T reaches the action as
    /// default(T).
    /// </summary>
    public class RelayCommandGeneric<T> : RelayCommand
    {
        public RelayCommandGeneric(Action<T?> execute, Func<T?, bool>? canExecute = null)
            : base(p => execute(Cast(p)), canExecute == null ? null : p => canExecute(Cast(p)))
        {
        }

        private static T? Cast(object? parameter) => parameter is T value ? value : default;
    }
}
