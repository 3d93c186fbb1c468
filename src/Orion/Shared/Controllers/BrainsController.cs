using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Orion.Shared.Controllers;

/// <summary>The brains that the app keeps for the API's users.</summary>
public interface IOrionBrainStore
{
    /// <summary>The user's brains (id, name and home thought), as the app lists them.</summary>
    IEnumerable<object> ListBrains(Guid userId);
}

/// <summary>The brains of the API key's user.</summary>
[Route("brains")]
[Authorize]
public class BrainsController : OrionControllerBase
{
    private readonly IOrionBrainStore _brainStore;

    /// <summary>
    /// GetBrains parses the identity's name as a Guid, so authentication must put the user's id
    /// there; any other name makes Guid.Parse throw.
    /// </summary>
    public BrainsController(IOrionBrainStore brainStore)
    {
        _brainStore = brainStore;
    }

    /// <summary>Lists the brains of the API key's user.</summary>
    [HttpGet]
    public IActionResult GetBrains() => Ok(_brainStore.ListBrains(Guid.Parse(User.Identity!.Name!)));
}
