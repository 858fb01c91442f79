using System.Collections.ObjectModel;
using System.ComponentModel;

namespace XboardVpn.ViewModels;

/// <summary>One selectable group in the node list; its rows show while it is expanded.</summary>
public sealed class RegionSection(string name) : INotifyPropertyChanged
{
    private bool _isExpanded = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; } = name;
    public ObservableCollection<NodeRow> Nodes { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            _isExpanded = value;
            PropertyChanged?.Invoke(this, new(nameof(IsExpanded)));
        }
    }
}
