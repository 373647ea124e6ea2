using System.Windows.Input;

namespace VellaRen.Desktop;

/// <summary>
/// A button command over an async action; Refresh asks the button to read CanExecute again.
/// </summary>
public sealed class Command(Func<Task> execute, Func<bool> canExecute) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute();

    public async void Execute(object? parameter) => await execute();

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
