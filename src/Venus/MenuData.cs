using Venus.Controls.Menu;

namespace Venus;

/// <summary>The rows of one menu, built for a menu id; disposing lets go of the actions it holds.</summary>
public class MenuData : IDisposable
{
    public MenuData(string menuId, List<MenuItem> items) => (MenuId, Items) = (menuId, items);

    public string MenuId { get; }
    public List<MenuItem> Items { get; private set; }

    public void Dispose() => Items = new();
}
