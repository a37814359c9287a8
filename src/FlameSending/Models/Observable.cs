using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FlameSending.Models;

/// <summary>
/// Base of the models and view models: raises PropertyChanged for the views and for autosave.
/// </summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Stores the value and raises the change only when it differs; returns whether it did.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(name!);
        return true;
    }
}
