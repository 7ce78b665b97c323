using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FlashView.App.ViewModels;

/// <summary>
/// Base of every view model: raises PropertyChanged for the calling property.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Stores the value and raises PropertyChanged; returns false, raising nothing, when the value
    /// is unchanged.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnChanged(name);
        return true;
    }
}
