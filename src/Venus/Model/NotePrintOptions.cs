namespace Venus.Model;

/// <summary>A print job of notes: printer, page, margins in inches, scale, colour and copies.</summary>
public sealed class NotePrintOptions
{
    public string? PrinterName { get; set; }
    public string? PageSize { get; set; }
    public bool Landscape { get; set; }
    public double MarginTop { get; set; }
    public double MarginRight { get; set; }
    public double MarginBottom { get; set; }
    public double MarginLeft { get; set; }
    public double Scale { get; set; } = 1;
    public bool PrintBackground { get; set; }
    public bool Color { get; set; } = true;
    public int Copies { get; set; } = 1;
}
