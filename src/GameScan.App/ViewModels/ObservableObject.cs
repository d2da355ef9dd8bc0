/*
 * Gives view models PropertyChanged notification: property setters call SetProperty, which writes
 * the backing field and raises the event with the calling property's name.
 */
using System.Runtime.CompilerServices;

namespace GameScan.App.ViewModels;

/// <summary>
/// Property change notifications for the WPF view models.
/// </summary>
public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise nothing and return false, so setters can use the result to notify
        // dependent properties only on a real change.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}
