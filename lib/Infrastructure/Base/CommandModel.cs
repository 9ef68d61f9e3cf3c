/*
 * Adapts an execute delegate and a can-execute delegate to ICommand.
 */
namespace Alvario.Infrastructure.Base;

using System;
using System.Windows.Input;

/// <summary>
/// A command from two delegates. CanExecuteChanged follows CommandManager.RequerySuggested.
/// </summary>
public class CommandModel : ICommand
{
    private readonly Func<object, bool> canExecute;
    private readonly Action<object> execute;

    /// <summary>
    /// Neither delegate is checked, so both must be given: a null one throws when the command is
    /// queried or run.
    /// </summary>
    public CommandModel(Action<object> execute, Func<object, bool> canExecute)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    /// <summary>
    /// Handlers go to the static CommandManager.RequerySuggested, so WPF asks CanExecute again
    /// whenever it re-evaluates commands.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object parameter)
    {
        return this.canExecute(parameter);
    }

    public void Execute(object parameter)
    {
        this.execute(parameter);
    }
}
