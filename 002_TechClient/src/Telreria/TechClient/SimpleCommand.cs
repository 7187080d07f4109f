/*
 * ICommand that forwards to delegates, replacing a null parameter with a new object before either
 * delegate sees it. CanExecuteChanged is tied to CommandManager.RequerySuggested, so WPF
 * re-queries the command on its own.
 */
using System;
using System.Windows.Input;

namespace Telreria.TechClient
{
  public class SimpleCommand : ICommand
  {
    private readonly Action<object?> _execute;
    private readonly Predicate<object?> _canExecute;

    // Events
    public event EventHandler? CanExecuteChanged
    {
      add => CommandManager.RequerySuggested += value;
      remove => CommandManager.RequerySuggested -= value;
    }

    // Constructors
    public SimpleCommand(Action<object?> execute)
    {
      _execute = execute;
      // Without a predicate the command is always executable.
      _canExecute = new Predicate<object?>(CanAlwaysExecute);
    }

    public bool CanAlwaysExecute(object? parameter)
    {
      return true;
    }

    public SimpleCommand(Action<object?> execute, Predicate<object?> canExecute)
    {
      _execute = execute;
      _canExecute = canExecute;
    }

    // Methods
    public bool CanExecute(object? parameter)
    {
      return _canExecute(parameter ?? new object());
    }

    public void Execute(object? parameter)
    {
      _execute(parameter ?? new object());
    }
  }

}
