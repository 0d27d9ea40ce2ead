/*
 * Base for view models that raises PropertyChanged through Set. Set stores a value only when it
 * differs by the type's default equality and returns whether it did, so callers act only on real
 * changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CaptureStudio.ViewModels;

/// <summary>
/// Minimal observable base.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
