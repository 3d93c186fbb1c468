// Stand-in for ElectronNET.API.Menu: keeps the application menu that the code sets.
using ElectronNET.API.Entities;

namespace ElectronNET.API;

public class Menu
{
    public IReadOnlyList<MenuItem> ApplicationMenu { get; private set; } = Array.Empty<MenuItem>();

    public void SetApplicationMenu(MenuItem[] menuItems) => ApplicationMenu = menuItems;
}
