namespace Venus;

/// <summary>Finds the strings files that a localizer reads.</summary>
public interface ILocalizerHelper
{
}
