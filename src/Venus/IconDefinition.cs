namespace Venus;

/// <summary>One command's icon: Font Awesome classes such as "fas fa-gear" or "fab fa-markdown".</summary>
public class IconDefinition
{
    public string? Id { get; set; }

    public string? Icon { get; set; }
}
