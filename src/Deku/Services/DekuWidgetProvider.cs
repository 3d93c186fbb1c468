using VulcanShared.Services;

namespace Deku.Services;

/// <summary>The desktop app has no widgets to provide.</summary>
public class DekuWidgetProvider : IDekuWidgetProvider
{
}
