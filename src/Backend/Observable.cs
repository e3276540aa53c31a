using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace StemCellResearch.Backend;

/// <summary>The base of every model the windows watch: it tells them which property changed.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores the value and raises the change; false when it was already that value.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values change nothing and raise nothing, so a setter can be called again with the
        // same value without notifying the windows.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // CallerMemberName fills the name with the calling property's name, so it is not null when
        // called from a setter.
        Raise(name!);
        return true;
    }

    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
