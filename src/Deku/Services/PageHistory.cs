using Microsoft.AspNetCore.Components;

namespace Deku.Services;

/// <summary>Back and forward history of the routes a tab visited.</summary>
public class PageHistory
{
    private readonly NavigationManager _navigationManager;
    private readonly List<string> _entries = new();
    private int _index = -1;
    private bool _moving;

    public PageHistory(NavigationManager navigationManager)
    {
        _navigationManager = navigationManager;
        _navigationManager.LocationChanged += (_, e) => Visit(_navigationManager.ToBaseRelativePath(e.Location));
    }

    public event Action? NavigationStateChanged;

    public void SetInitialLocation(string route)
    {
        _entries.Clear();
        _entries.Add(route.TrimStart('/'));
        _index = 0;
        NavigationStateChanged?.Invoke();
    }

    private void Visit(string route)
    {
        if (_moving || (_index >= 0 && _entries[_index] == route)) return;
        _entries.RemoveRange(_index + 1, _entries.Count - _index - 1);
        _entries.Add(route);
        _index = _entries.Count - 1;
        NavigationStateChanged?.Invoke();
    }

    public bool CanGoBack() => _index > 0;
    public bool CanGoForward() => _index < _entries.Count - 1;
    public bool IsInBrain() => _index >= 0 && _entries[_index].StartsWith("brain/", StringComparison.OrdinalIgnoreCase);
    public bool BackWouldLeaveBrain() => CanGoBack() && IsInBrain() && !_entries[_index - 1].StartsWith("brain/", StringComparison.OrdinalIgnoreCase);

    public void GoBack() { if (CanGoBack()) Move(-1); }
    public void GoForward() { if (CanGoForward()) Move(1); }

    private void Move(int step)
    {
        _index += step;
        _moving = true;
        try { _navigationManager.NavigateTo("/" + _entries[_index]); }
        finally { _moving = false; }
        NavigationStateChanged?.Invoke();
    }
}
