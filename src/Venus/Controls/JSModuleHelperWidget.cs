using Microsoft.AspNetCore.Components;

namespace Venus.Controls;

/// <summary>Stand-in for the widget that loads Venus's script modules: the modules are not shipped here, so it renders nothing.</summary>
public class JSModuleHelperWidget : ComponentBase
{
}
