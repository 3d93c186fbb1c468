using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using TheBrain.Client;
using TheBrain.Client.Model;
using VulcanShared;
using VulcanShared.Model;
using VulcanShared.Services;

namespace Norvanex.Controllers;

/// <summary>
/// Endpoints for controlling the application state (tabs, active brain, active thought).
/// These are mostly intended for E2E tests and perhaps some CLI scripts.
/// </summary>
[ApiController]
[Route("api/app")]
[Authorize]
[SwaggerTag("App Control — Local only. Read and change the desktop application state. "
            + "Requires the API key to match the currently signed-in user.")]
public class AppController : ControllerBase
{
    private readonly IE2ETestService _testService;
    private readonly IAppStateManager _appStateManager;
    private readonly VulcanClientInfo _clientInfo;

    public AppController(IE2ETestService testService, IAppStateManager appStateManager, VulcanClientInfo clientInfo)
    {
        _testService = testService;
        _appStateManager = appStateManager;
        _clientInfo = clientInfo;
    }

    /// <summary>
    /// Returns a 403 problem result when the API key's user is not the user signed into the desktop
    /// app, or null when they match. Every endpoint calls this before reading or changing app
    /// state.
    /// </summary>
    private ObjectResult? CheckKeyMatchesSignedInUser()
    {
        // The authenticated identity's name is expected to be the key owner's user ID as a GUID.
        // Guid.Parse throws if it is anything else.
        var keyUserId = Guid.Parse(User.Identity!.Name!);
        // When nobody is signed in, the comparison is against LOCAL_USER_ID, so only the local
        // user's key passes.
        var signedInUserId = _clientInfo.Account?.UserId ?? Account.LOCAL_USER_ID;

        if (keyUserId != signedInUserId)
        {
            return Problem(
                      "App control endpoints only work when the provided API key belongs to the user currently signed into the desktop app. "
                    + "Either sign in as the key's owner, or use that user's key.",
                      statusCode: StatusCodes.Status403Forbidden,
                      title: "API key does not match the signed-in user");
        }

        return null;
    }

    /// <summary>
    /// Get the current application state.
    /// </summary>
    [HttpGet("state")]
    [SwaggerOperation(OperationId = "getAppState")]
    [SwaggerResponse(StatusCodes.Status200OK, "Returns the current application state.", typeof(AppStateResponse))]
    [SwaggerResponse(StatusCodes.Status403Forbidden, "If the provided API key does not match the currently signed-in user.")]
    public ActionResult<AppStateResponse> GetState()
    {
        var keyCheck = CheckKeyMatchesSignedInUser();
        if (keyCheck is not null)
        {
            return keyCheck;
        }

        // IsLoggedIn and UserId below come from the client account, not from this state snapshot.
        // A null account gives IsLoggedIn false and UserId null.
        var state = _appStateManager.GetAppState();

        return Ok(new AppStateResponse
        {
            CurrentBrainId   = state.CurrentBrainId,
            CurrentBrainName = state.CurrentBrainName,
            ActiveThoughtId  = state.ActiveThoughtId,
            ActiveThoughtName = state.ActiveThoughtName,
            IsLoggedIn       = _clientInfo.Account is not null,
            UserId           = _clientInfo.Account?.UserId,
            Tabs = state.Tabs.Select(t => new AppStateTabResponse
            {
                Id               = t.Id,
                BrainId          = t.BrainId,
                BrainName        = t.BrainName,
                IsActive         = t.IsActive,
                ActiveThoughtId  = t.ActiveThoughtId,
                ActiveThoughtName = t.ActiveThoughtName
            }).ToList()
        });
    }

    /// <summary>
    /// Open a brain in a new tab (does not change this brain's active thought).
    /// </summary>
    [HttpPost("brain/{brainId:guid}/open")]
    [SwaggerOperation(OperationId = "openBrain")]
    [SwaggerResponse(StatusCodes.Status200OK, "Brain opened successfully.")]
    [SwaggerResponse(StatusCodes.Status400BadRequest, "If the brain could not be opened.")]
    [SwaggerResponse(StatusCodes.Status403Forbidden, "If the provided API key does not match the currently signed-in user.")]
    public async Task<IActionResult> OpenBrain(Guid brainId)
    {
        var keyCheck = CheckKeyMatchesSignedInUser();
        if (keyCheck is not null)
        {
            return keyCheck;
        }

        try
        {
            await _testService.OpenBrainAsync(brainId);
            return Ok();
        }
        catch (Exception ex)
        {
            // Any failure from the test service becomes a 400 whose body is the exception message.
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Close the brain tab for the given brain.
    /// If that brain is the active brain, another open tab becomes active.
    /// </summary>
    [HttpPost("brain/{brainId:guid}/close")]
    [SwaggerOperation(OperationId = "closeBrainTab")]
    [SwaggerResponse(StatusCodes.Status200OK, "Tab closed successfully.")]
    [SwaggerResponse(StatusCodes.Status404NotFound, "If no tab is open for that brain.")]
    [SwaggerResponse(StatusCodes.Status400BadRequest, "If the tab could not be closed.")]
    [SwaggerResponse(StatusCodes.Status403Forbidden, "If the provided API key does not match the currently signed-in user.")]
    public async Task<IActionResult> CloseBrainTab(Guid brainId)
    {
        var keyCheck = CheckKeyMatchesSignedInUser();
        if (keyCheck is not null)
        {
            return keyCheck;
        }

        // Looking the tab up first lets a missing tab return 404 instead of surfacing as a 400
        // from the close call. If the tab closes between this check and the call, the request
        // still ends in 400.
        var state = _appStateManager.GetAppState();
        var tab = state.Tabs.FirstOrDefault(t => t.BrainId == brainId);
        if (tab is null)
        {
            return NotFound($"No open tab found for brain {brainId}");
        }

        try
        {
            await _testService.CloseBrainTabAsync(brainId);
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Activate (navigate to) a thought in a brain tab.
    /// Opens the brain tab if it isn't already open.
    /// </summary>
    [HttpPost("brain/{brainId:guid}/thought/{thoughtId:guid}/activate")]
    [SwaggerOperation(OperationId = "activateThought")]
    [SwaggerResponse(StatusCodes.Status200OK, "Thought activated successfully.")]
    [SwaggerResponse(StatusCodes.Status400BadRequest, "If the thought could not be activated.")]
    [SwaggerResponse(StatusCodes.Status403Forbidden, "If the provided API key does not match the currently signed-in user.")]
    [SwaggerResponse(StatusCodes.Status404NotFound, "If the brain or the thought does not exist.")]
    public async Task<IActionResult> ActivateThought(Guid brainId, Guid thoughtId,
                                                     [FromServices] ShortUseBrainContextCache brainContextCache)
    {
        var keyCheck = CheckKeyMatchesSignedInUser();
        if (keyCheck is not null)
        {
            return keyCheck;
        }

        // Verify the thought exists (and the key user can open the brain) before asking the UI to do anything
        var brainContext = await brainContextCache.TryGetBrainContextAsync(brainId, Guid.Parse(User.Identity!.Name!));
        if (brainContext is null)
        {
            return NotFound($"There is no brain {brainId} that this key can open.");
        }

        // The context must be released on every path, including the NotFound return and any
        // exception from the lookup, so the release sits in finally.
        try
        {
            var thought = (await brainContext.GetThoughtAsync(thoughtId, false)).Thought;
            if (thought is null)
            {
                return NotFound($"There is no thought {thoughtId} in this brain.");
            }
        }
        finally
        {
            // Release happens before the UI is asked to activate the thought. The context is used
            // only for the existence check and is not held during navigation.
            await brainContextCache.ReleaseBrainContextAsync(brainContext);
        }

        // A thought that passed the check can still fail here, for example if the UI step throws.
        // That case returns 400, not 404.
        try
        {
            await _testService.ActivateThoughtAsync(brainId, thoughtId);
            return Ok();
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }
}

/// <summary>
/// Current application state.
/// </summary>
public class AppStateResponse
{
    /// <summary>ID of the currently active brain, or null if no tabs are open.</summary>
    public Guid? CurrentBrainId { get; set; }

    /// <summary>Name of the currently active brain, or null if no tabs are open.</summary>
    public string? CurrentBrainName { get; set; }

    /// <summary>ID of the currently active thought, if any.</summary>
    public Guid? ActiveThoughtId { get; set; }

    /// <summary>Name of the currently active thought, if any.</summary>
    public string? ActiveThoughtName { get; set; }

    /// <summary>True if a user is signed into the app right now. False means only the local user's key is accepted.</summary>
    public bool IsLoggedIn { get; set; }

    /// <summary>The signed-in user's ID, or null if not logged in.</summary>
    public Guid? UserId { get; set; }

    /// <summary>
    /// Initialised so that a state with no tabs serializes as an empty list rather than null.
    /// </summary>
    public List<AppStateTabResponse> Tabs { get; set; } = new();
}

/// <summary>
/// A single brain tab.
/// </summary>
public class AppStateTabResponse
{
    public Guid Id { get; set; }
    public Guid BrainId { get; set; }
    public string BrainName { get; set; } = string.Empty;

    /// <summary>True if this is the currently active tab.</summary>
    public bool IsActive { get; set; }

    public Guid? ActiveThoughtId { get; set; }
    public string? ActiveThoughtName { get; set; }
}
