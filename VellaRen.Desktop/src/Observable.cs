using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VellaRen.Desktop;

/// <summary>
/// Base of the bindable view models.
/// </summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Without a name, the calling property's own name is raised.
    /// </summary>
    protected void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
