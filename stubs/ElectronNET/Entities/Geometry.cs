// Stand-in for ElectronNET.API.Entities' Point, Size, Rectangle and Display: screen geometry.
namespace ElectronNET.API.Entities;

public class Point
{
    public int X { get; set; }
    public int Y { get; set; }
}

public class Size
{
    public int Width { get; set; }
    public int Height { get; set; }
}

public class Rectangle
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

public class Display
{
    public Rectangle Bounds { get; set; } = new();
    public Rectangle WorkArea { get; set; } = new();
    public Size WorkAreaSize { get; set; } = new();
}
