/*
 * Exposes an HTTP API under api/e2e that lets end-to-end tests drive the app directly: reading
 * state, logging in, managing brains, thoughts, notes, searches and collection definitions, with
 * no native file dialogs. Each action checks its required body strings, forwards the call to
 * IE2ETestService, and wraps the result in a small DTO carrying Success and Error. Most actions
 * catch any exception and return 400 with the exception message in Error. Login and CreateBrain
 * let exceptions propagate. Account fields always come from the shared VulcanClientInfo, so what
 * GetState and Login report depends on what that object holds when they read it.
 */
using Microsoft.AspNetCore.Mvc;
using VulcanShared.Services;
using VulcanShared;
using VulcanShared.Model;

namespace Norvanex.Controllers;

/// <summary>
/// E2E test controller.
/// These endpoints simulate Electron UI actions without native file dialogs.
/// </summary>
[ApiController]
[Route("api/e2e")]
[ApiExplorerSettings(IgnoreApi = true)]
public class E2ETestController : ControllerBase
{
    private readonly IE2ETestService _e2eTestService;
    private readonly IAppStateManager _appStateManager;
    /// <summary>
    /// Shared client info. GetState and Login read the current account from it rather than from the
    /// test service's return values.
    /// </summary>
    private readonly VulcanClientInfo _clientInfo;

    public E2ETestController(IE2ETestService e2eTestService, IAppStateManager appStateManager, VulcanClientInfo clientInfo)
    {
        _e2eTestService = e2eTestService;
        _appStateManager = appStateManager;
        _clientInfo = clientInfo;
    }

    [HttpGet("state")]
    public ActionResult<AppState> GetState()
    {
        // Overlays the account onto the app state. With no account, UserId becomes Guid.Empty,
        // Username and EmailAddress become null, and IsLoggedIn is false.
        var state = _appStateManager.GetAppState();
        state.UserId = _clientInfo.Account?.UserId ?? Guid.Empty;
        state.Username = _clientInfo.Account?.Username;
        state.EmailAddress = _clientInfo.Account?.EmailAddress;
        state.IsLoggedIn = _clientInfo.Account != null;
        return Ok(state);
    }

    [HttpPost("login")]
    public async Task<ActionResult<E2ELoginResponse>> Login([FromBody] E2ELoginRequest request)
    {
        // Null or empty fields return 400 with a plain string body, not an E2ELoginResponse, so
        // clients must handle both shapes.
        if (string.IsNullOrEmpty(request.Username) || string.IsNullOrEmpty(request.Password))
        {
            return BadRequest("Username and password are required");
        }

        // A failed login still returns 200, with Success false and the service's error. UserId and
        // Username are read from the client info only after LoginAsync completes, and only when it
        // succeeded.
        var (success, error) = await _e2eTestService.LoginAsync(request.Username, request.Password);
        return Ok(new E2ELoginResponse
        {
            Success = success,
            UserId = success ? _clientInfo.UserId : null,
            Username = success ? _clientInfo.Account?.Username : null,
            Error = error
        });
    }

    [HttpPost("brain")]
    public async Task<ActionResult<E2ECreateBrainResponse>> CreateBrain([FromBody] E2ECreateBrainRequest request)
    {
        // Whitespace-only names pass, since only null or empty is rejected.
        if (string.IsNullOrEmpty(request.Name))
        {
            return BadRequest("Brain name is required");
        }

        // No try/catch here, so a service exception is not turned into an E2ECreateBrainResponse.
        // When the call returns, Success is always true.
        var brainId = await _e2eTestService.CreateBrainAsync(request.Name);
        return Ok(new E2ECreateBrainResponse { Success = true, BrainId = brainId });
    }

    [HttpPost("import")]
    public async Task<ActionResult<E2EImportBrainResponse>> ImportBrain([FromBody] E2EImportBrainRequest request)
    {
        // File.Exists runs on this process's file system. A relative path resolves against its
        // working directory. The extension is not checked, despite the message.
        if (string.IsNullOrEmpty(request.Path) || !System.IO.File.Exists(request.Path))
        {
            return BadRequest("Path to an existing .brz file is required");
        }

        try
        {
            var brainId = await _e2eTestService.ImportBrainArchiveAsync(request.Path);
            return Ok(new E2EImportBrainResponse { Success = true, BrainId = brainId });
        }
        catch (Exception ex)
        {
            // On failure BrainId stays Guid.Empty, its default.
            return BadRequest(new E2EImportBrainResponse { Success = false, Error = ex.Message });
        }
    }

    [HttpPost("brain/{brainId:guid}/thought")]
    public async Task<ActionResult<E2ECreateThoughtResponse>> CreateThought(Guid brainId, [FromBody] E2ECreateThoughtRequest request)
    {
        if (string.IsNullOrEmpty(request.Name))
        {
            return BadRequest("Thought name is required");
        }

        try
        {
            // SourceThoughtId and LinkRelation are passed through as received. If the JSON omits
            // them, they arrive as Guid.Empty and the enum's default value.
            var thoughtId = await _e2eTestService.CreateThoughtAsync(brainId, request.Name, request.SourceThoughtId, request.LinkRelation);
            return Ok(new E2ECreateThoughtResponse { Success = true, ThoughtId = thoughtId });
        }
        catch (Exception ex)
        {
            return BadRequest(new E2ECreateThoughtResponse { Success = false, Error = ex.Message });
        }
    }

    [HttpPost("brain/{brainId:guid}/open")]
    public async Task<ActionResult<E2EResponse>> OpenBrain(Guid brainId)
    {
        try
        {
            await _e2eTestService.OpenBrainAsync(brainId);
            return Ok(new E2EResponse { Success = true });
        }
        catch (Exception ex)
        {
            return BadRequest(new E2EResponse { Success = false, Error = ex.Message });
        }
    }

    [HttpDelete("brain/{brainId:guid}/tab")]
    public async Task<ActionResult<E2EResponse>> CloseBrainTab(Guid brainId)
    {
        try
        {
            await _e2eTestService.CloseBrainTabAsync(brainId);
            return Ok(new E2EResponse { Success = true });
        }
        catch (Exception ex)
        {
            return BadRequest(new E2EResponse { Success = false, Error = ex.Message });
        }
    }

    /// <summary>
    /// Takes no route values or body. The command to run is decided entirely inside the service.
    /// </summary>
    [HttpPost("brainbox/command")]
    public async Task<ActionResult<E2EResponse>> ExecuteBrainBoxCommand()
    {
        try
        {
            await _e2eTestService.ExecuteBrainBoxCommandAsync();
            return Ok(new E2EResponse { Success = true });
        }
        catch (Exception ex)
        {
            return BadRequest(new E2EResponse { Success = false, Error = ex.Message });
        }
    }

    [HttpDelete("brain/{brainId:guid}")]
    public async Task<ActionResult<E2EResponse>> DeleteBrain(Guid brainId)
    {
        try
        {
            await _e2eTestService.DeleteBrainAsync(brainId);
            return Ok(new E2EResponse { Success = true });
        }
        catch (Exception ex)
        {
            return BadRequest(new E2EResponse { Success = false, Error = ex.Message });
        }
    }

    [HttpPost("brain/{brainId:guid}/search")]
    public async Task<ActionResult<E2ESearchResponse>> SearchInBrain(Guid brainId, [FromBody] E2ESearchRequest request)
    {
        if (string.IsNullOrEmpty(request.Query))
        {
            return BadRequest("Query is required");
        }

        try
        {
            var results = await _e2eTestService.SearchInBrainAsync(brainId, request.Query);
            // Each service result is projected down to SourceId, Name and EntityType. Any other
            // fields it has are dropped from the response.
            return Ok(new E2ESearchResponse
            {
                Success = true,
                Results = results.Select(r => new E2ESearchResultDto
                {
                    SourceId = r.SourceId,
                    Name = r.Name,
                    EntityType = r.EntityType
                }).ToList()
            });
        }
        catch (Exception ex)
        {
            return BadRequest(new E2ESearchResponse { Success = false, Error = ex.Message });
        }
    }

    [HttpPost("brain/{brainId:guid}/thought/{thoughtId:guid}/activate")]
    public async Task<ActionResult<E2EResponse>> ActivateThought(Guid brainId, Guid thoughtId)
    {
        try
        {
            await _e2eTestService.ActivateThoughtAsync(brainId, thoughtId);
            return Ok(new E2EResponse { Success = true });
        }
        catch (Exception ex)
        {
            return BadRequest(new E2EResponse { Success = false, Error = ex.Message });
        }
    }

    [HttpPost("brain/{brainId:guid}/thought/{thoughtId:guid}/note/append")]
    public async Task<ActionResult<E2EResponse>> AppendToNote(Guid brainId, Guid thoughtId, [FromBody] E2EAppendNoteRequest request)
    {
        // Only null or empty markdown is refused. Whitespace-only content is forwarded and
        // appended.
        if (string.IsNullOrEmpty(request.Markdown))
        {
            return BadRequest("Markdown content is required");
        }

        try
        {
            await _e2eTestService.AppendToNoteAsync(brainId, thoughtId, request.Markdown);
            return Ok(new E2EResponse { Success = true });
        }
        catch (Exception ex)
        {
            return BadRequest(new E2EResponse { Success = false, Error = ex.Message });
        }
    }

    [HttpPost("brain/{brainId:guid}/collection")]
    public async Task<ActionResult<E2ECollectionResponse>> WriteCollection(Guid brainId, [FromBody] E2ECollectionDefinitionRequest request)
    {
        if (string.IsNullOrEmpty(request.Json))
        {
            return BadRequest("Definition JSON is required");
        }

        try
        {
            // An absent CollectionId is sent as Guid.Empty, and a null Name is passed unchanged.
            // The id returned comes from the service, not from the request.
            var collectionId = await _e2eTestService.WriteCollectionAsync(brainId, request.CollectionId ?? Guid.Empty, request.Name, request.Json);
            return Ok(new E2ECollectionResponse { Success = true, CollectionId = collectionId });
        }
        catch (Exception ex)
        {
            return BadRequest(new E2ECollectionResponse { Success = false, Error = ex.Message });
        }
    }

    [HttpPost("brain/{brainId:guid}/collection/{collectionId:guid}/override")]
    public async Task<ActionResult<E2EResponse>> WriteCollectionOverride(Guid brainId, Guid collectionId, [FromBody] E2ECollectionDefinitionRequest request)
    {
        if (string.IsNullOrEmpty(request.Json))
        {
            return BadRequest("Override JSON is required");
        }

        try
        {
            // Uses the same request type as WriteCollection, but only Json is read. The collection
            // id comes from the route, and the body's CollectionId and Name are ignored.
            await _e2eTestService.WriteCollectionOverrideAsync(brainId, collectionId, request.Json);
            return Ok(new E2EResponse { Success = true });
        }
        catch (Exception ex)
        {
            return BadRequest(new E2EResponse { Success = false, Error = ex.Message });
        }
    }

    [HttpGet("brain/{brainId:guid}/thought/{thoughtId:guid}/note")]
    public async Task<ActionResult<E2ENoteResponse>> GetNote(Guid brainId, Guid thoughtId)
    {
        try
        {
            // There is no input check. An unknown brain or thought is reported only through
            // whatever the service throws, which becomes a 400.
            var markdown = await _e2eTestService.GetNoteMarkdownAsync(brainId, thoughtId);
            return Ok(new E2ENoteResponse { Success = true, Markdown = markdown });
        }
        catch (Exception ex)
        {
            return BadRequest(new E2ENoteResponse { Success = false, Error = ex.Message });
        }
    }
}

/// <summary>
/// Both fields default to empty strings, so a body missing either one fails the IsNullOrEmpty check
/// in Login.
/// </summary>
public class E2ELoginRequest
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
}

public class E2ELoginResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Null unless the login succeeded. It then holds the client info's UserId as read after
    /// LoginAsync.
    /// </summary>
    public Guid? UserId { get; set; }
    public string? Username { get; set; }
}

public class E2ECreateBrainRequest
{
    public string Name { get; set; } = "";
}

/// <summary>
/// Has no Error field. CreateBrain either returns Success true or lets the exception escape.
/// </summary>
public class E2ECreateBrainResponse
{
    public bool Success { get; set; }
    public Guid BrainId { get; set; }
}

public class E2EImportBrainRequest
{
    /// <summary>
    /// A file system path on the machine running this controller, checked with File.Exists before
    /// import.
    /// </summary>
    public string Path { get; set; } = "";
}

public class E2EImportBrainResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public Guid BrainId { get; set; }
}

/// <summary>
/// Shared result shape for actions that return no data. Error is set only on the catch path.
/// </summary>
public class E2EResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

public class E2ESearchRequest
{
    public string Query { get; set; } = "";
}

public class E2ESearchResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Starts as an empty list, so error responses serialize Results as [] rather than null.
    /// </summary>
    public List<E2ESearchResultDto> Results { get; set; } = new();
}

public class E2ESearchResultDto
{
    public Guid SourceId { get; set; }
    public string Name { get; set; } = "";
    public string EntityType { get; set; } = "";
}

public class E2ECreateThoughtRequest
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Not nullable. An omitted value arrives as Guid.Empty, and the service decides what that
    /// means.
    /// </summary>
    public Guid SourceThoughtId { get; set; }
    /// <summary>
    /// Enum from TheBrain.Core.Model. Omitted values bind to the enum's default member.
    /// </summary>
    public TheBrain.Core.Model.LinkRelation LinkRelation { get; set; }
}

public class E2ECreateThoughtResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public Guid ThoughtId { get; set; }
}

public class E2EAppendNoteRequest
{
    public string Markdown { get; set; } = "";
}

/// <summary>
/// Shared by WriteCollection and WriteCollectionOverride. Only WriteCollection reads CollectionId
/// and Name, while both require Json.
/// </summary>
public class E2ECollectionDefinitionRequest
{
    /// <summary>
    /// Nullable so the field can be left out. WriteCollection maps null to Guid.Empty before
    /// calling the service.
    /// </summary>
    public Guid? CollectionId { get; set; }
    public string? Name { get; set; }
    public string Json { get; set; } = "";
}

public class E2ECollectionResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// On failure this stays Guid.Empty. On success it is the id the service returned, which may
    /// differ from the request's.
    /// </summary>
    public Guid CollectionId { get; set; }
}

public class E2ENoteResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Defaults to empty, so an error response carries an empty string here rather than null.
    /// </summary>
    public string Markdown { get; set; } = "";
}
