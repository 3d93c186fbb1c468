// Stand-in for ElectronNET.API.Screen: one 1920x1080 display with the cursor at its middle.
using ElectronNET.API.Entities;

namespace ElectronNET.API;

public class Screen
{
    internal static Display PrimaryDisplay => new()
    {
        Bounds = new Rectangle { Width = 1920, Height = 1080 },
        WorkArea = new Rectangle { Width = 1920, Height = 1080 },
        WorkAreaSize = new Size { Width = 1920, Height = 1080 },
    };

    public Task<Display> GetPrimaryDisplayAsync() => Task.FromResult(PrimaryDisplay);

    public Task<Display[]> GetAllDisplaysAsync() => Task.FromResult(new[] { PrimaryDisplay });

    public Task<Point> GetCursorScreenPointAsync() => Task.FromResult(new Point { X = 960, Y = 540 });

    public Task<Display> GetDisplayNearestPointAsync(Point point) => Task.FromResult(PrimaryDisplay);
}
