/*
 * Provides change notification for view-models and two ICommand types. Both command types forward
 * CanExecuteChanged to WPF's CommandManager.RequerySuggested, so their guards are re-read whenever
 * WPF requeries or code calls InvalidateRequerySuggested. SetProperty stores a value and raises
 * only on a real change, and returns whether it did so that setters can raise the properties
 * derived from it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace PRJ2_Extractor.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name; equal values return false without
    /// raising, which lets setters skip raising dependent properties.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Synchronous command with an optional guard. Evaluated by WPF's command manager.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no guard the command is always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute();
}

/// <summary>
/// Async command. While its task runs it reports not-executable so it cannot be
/// invoked twice; the owning view-model adds the wider "busy" guard on top.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// True while the awaited task runs, and part of CanExecute so the command cannot start twice.
    /// </summary>
    private bool _running;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        // Checked again because Execute can be called directly, without a binding first checking
        // CanExecute.
        if (!CanExecute(parameter))
            return;

        _running = true;
        // Requeries before awaiting so bound controls disable as soon as the task starts; the
        // finally block clears the flag and requeries again even if the task throws.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute();
        }
        finally
        {
            _running = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
