/*
 * Wraps a parameterless action as an ICommand that is always executable; the parameter is ignored
 * and CanExecuteChanged is never raised.
 */
using System.Windows.Input;

namespace lorrira.Mosaic.UI.AvaloniaApp.ViewModels;

/// <summary>Simple command base that can always execute.</summary>
public class RelayCommand : ICommand
{
    private readonly Action execute;

    public RelayCommand(Action execute)
    {
        this.execute = execute;
    }

    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) { return true; }
    public void Execute(object? parameter) { execute(); }
}
