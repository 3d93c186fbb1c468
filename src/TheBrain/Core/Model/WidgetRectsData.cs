namespace TheBrain.Core.Model;

/// <summary>A title bar widget's rectangle, as the page reports it.</summary>
public sealed class WidgetRectsData
{
}
