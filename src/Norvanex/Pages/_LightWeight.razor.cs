/*
 * Hosts one component picked by name from the query string at /lightweight, inside
 * LightweightLayout. In OnInitialized it sets up the injected circuit context as Lightweight for
 * the given window, unless that is already done. It then resolves the component name through
 * LightweightComponentRegistry. The render shows the resolved type through DynamicComponent, or
 * the error text if lookup failed. Both cases sit inside the same container. Resolution happens
 * once per instance, in OnInitialized, not on later parameter updates.
 */
using System;
using Norvanex.Services;
using Deku.Services;
using Norvanex.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;
using TheBrain.Sys.Logging;

namespace Norvanex.Pages;

/// <summary>
/// Generic host page for lightweight components.
/// Navigate to /lightweight?windowId=<id>&component=<name> to render the specified component.
/// </summary>
[Layout(typeof(LightweightLayout))]
[Route("/lightweight")]
public class LightweightPage : ComponentBase
{
	private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Pages.LightweightPage");

	[Inject]
	private ElectronCircuitContext CircuitContext { get; set; }

	/// <summary>
	/// Read from the query string; if windowId is absent, it keeps the default of 0.
	/// </summary>
	[SupplyParameterFromQuery(Name = "windowId")]
	public int WindowId { get; set; }

	[SupplyParameterFromQuery(Name = "component")]
	public string Component { get; set; }

	/// <summary>
	/// Exactly one of these is set after OnInitialized: the type on success, or the message when
	/// lookup returns null.
	/// </summary>
	private Type _componentType;
	private string _errorMessage;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.AddMarkupContent(0, "<style>\n    .lightweight-container {\n        width: 100%;\n        height: 100%;\n        overflow: hidden;\n    }\n    .lightweight-error {\n        padding: 16px;\n        color: #ff6b6b;\n        font-family: sans-serif;\n    }\n</style>\n\n");

		builder.OpenElement(1, "div");
		builder.AddAttribute(2, "class", "lightweight-container");
		builder.AddAttribute(3, "data-inert-root");

		if (_componentType != null)
		{
			builder.OpenComponent<DynamicComponent>(4);
			builder.AddComponentParameter(5, "Type", _componentType);
			builder.CloseComponent();
		}
		else if (!string.IsNullOrEmpty(_errorMessage))
		{
			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "class", "lightweight-error");
			builder.AddContent(8, _errorMessage);
			builder.CloseElement();
		}

		builder.CloseElement();
	}

	protected override void OnInitialized()
	{
		// Ensure circuit context is initialized for this window
		if (!CircuitContext.IsInitialized)
			CircuitContext.Initialize(ElectronCircuitType.Lightweight, this.WindowId, -1);

		// Resolve the component type from the registry
		_componentType = LightweightComponentRegistry.GetComponentType(this.Component);
		if (_componentType == null)
		{
			// For example, component=Foo produces "Component 'Foo' not found". The message is
			// logged and then rendered in place of a component.
			this._errorMessage = $"Component '{this.Component}' not found";
			logger.Error(LogMessage.Create(this._errorMessage));
			return;
		}

		logger.Info(LogMessage.Create($"Lightweight page rendering component '{this.Component}' for window {this.WindowId}"));
	}
}
