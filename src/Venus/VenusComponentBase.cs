using Microsoft.AspNetCore.Components;

namespace Venus;

/// <summary>Base of the product's components: Initialize runs once, when the component is initialised.</summary>
public abstract class VenusComponentBase : ComponentBase
{
    protected override void OnInitialized() => Initialize();

    protected virtual void Initialize() { }
}
