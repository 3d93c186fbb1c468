namespace TheBrain.Core.Model;

/// <summary>A title bar widget's bounds, as the page reports them to the host.</summary>
public class WidgetRectsData
{
}
