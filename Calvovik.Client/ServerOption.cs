using System.ComponentModel;

namespace Calvovik.Client;

/// <summary>One row of the server list; the empty key is the automatic choice.</summary>
public sealed class ServerOption(string key) : INotifyPropertyChanged
{
    public string Key { get; } = key;

    public string Text
    {
        get => text;
        set
        {
            if (text == value) return;
            text = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
        }
    }
    private string text = "";

    public event PropertyChangedEventHandler? PropertyChanged;
}
