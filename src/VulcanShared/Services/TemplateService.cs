namespace VulcanShared.Services;

/// <summary>The brain templates of a circuit (one instance per circuit).</summary>
public class TemplateService
{
}
