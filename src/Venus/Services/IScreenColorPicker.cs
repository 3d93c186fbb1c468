namespace Venus.Services;

/// <summary>Picks a color from anywhere on the screen.</summary>
public interface IScreenColorPicker
{
}
