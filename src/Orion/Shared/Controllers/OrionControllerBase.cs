using Microsoft.AspNetCore.Mvc;

namespace Orion.Shared.Controllers;

/// <summary>Base of the API controllers of this assembly; their routes get the "api/" prefix.</summary>
[ApiController]
public abstract class OrionControllerBase : ControllerBase
{
}
