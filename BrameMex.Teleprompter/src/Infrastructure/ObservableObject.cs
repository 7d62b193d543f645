/*
 * Gives view models change notification, and gives buttons and menus commands built from
 * delegates. Every RelayCommand shares one static event for CanExecuteChanged, so RequeryAll makes
 * all of them re-check at once.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrameMex.Teleprompter.Infrastructure;

/// <summary>
/// INotifyPropertyChanged with helpers (the project has no toolkit dependency, so this plays that role).
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
	{
		// An equal value, by the default comparer, is left as it is, raises no event and returns
		// false, so callers can skip follow-up work.
		if (EqualityComparer<T>.Default.Equals(field, value)) return false;
		field = value;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		return true;
	}

	protected void Raise([CallerMemberName] string? name = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}

/// <summary>
/// A command for buttons and menus. `run` takes the command parameter.
/// </summary>
public sealed class RelayCommand : System.Windows.Input.ICommand
{
	private readonly Action<object?> _run;
	private readonly Func<object?, bool>? _can;

	private static event EventHandler? Requery;
	public static void RequeryAll() { Requery?.Invoke(null, EventArgs.Empty); }

	public RelayCommand(Action<object?> run, Func<object?, bool>? can = null) { _run = run; _can = can; }
	public RelayCommand(Action run, Func<bool>? can = null)
		: this(_ => run(), can is null ? null : _ => can()) { }

	/// <summary>
	/// Handlers join the shared static event, not one per command, and stay there until removed.
	/// </summary>
	public event EventHandler? CanExecuteChanged
	{
		add => Requery += value;
		remove => Requery -= value;
	}

	/// <summary>
	/// With no check delegate the command can always run.
	/// </summary>
	public bool CanExecute(object? parameter) => _can?.Invoke(parameter) ?? true;
	public void Execute(object? parameter) => _run(parameter);
}
