using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Norvanex.Controllers;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>The MCP tools: each runs the App Control operation of AppController for the request's API key.</summary>
[McpServerToolType]
public class AppControlMcpTools
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public AppControlMcpTools(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    private AppController App()
    {
        var httpContext = _httpContextAccessor.HttpContext ?? throw new McpException("App control needs the HTTP request.");
        var controller = ActivatorUtilities.CreateInstance<AppController>(httpContext.RequestServices);
        controller.ControllerContext = new ControllerContext { HttpContext = httpContext };
        return controller;
    }

    private static object? Outcome(IActionResult? result, object? value = null) => result switch
    {
        ObjectResult { StatusCode: >= 400 } failed => throw new McpException(failed.Value is ProblemDetails problem ? problem.Detail ?? problem.Title : failed.Value?.ToString()),
        StatusCodeResult { StatusCode: >= 400 } failed => throw new McpException($"App control failed ({failed.StatusCode})."),
        ObjectResult ok => ok.Value,
        _ => value ?? "Done."
    };

    [McpServerTool(Name = "get_app_state"), Description("The desktop app's state: the active brain and thought, the open brain tabs and the signed-in user.")]
    public object? GetAppState() => Outcome(App().GetState().Result);

    [McpServerTool(Name = "open_brain"), Description("Opens a brain in a new tab of the desktop app.")]
    public async Task<object?> OpenBrain([Description("The brain's id.")] Guid brainId) => Outcome(await App().OpenBrain(brainId));

    [McpServerTool(Name = "close_brain_tab"), Description("Closes the desktop app's tab of a brain.")]
    public async Task<object?> CloseBrainTab([Description("The brain's id.")] Guid brainId) => Outcome(await App().CloseBrainTab(brainId));

    [McpServerTool(Name = "activate_thought"), Description("Shows a thought of a brain in the desktop app (opening the brain's tab if needed).")]
    public async Task<object?> ActivateThought([Description("The brain's id.")] Guid brainId, [Description("The thought's id.")] Guid thoughtId)
    {
        var brainContextCache = _httpContextAccessor.HttpContext!.RequestServices.GetRequiredService<ShortUseBrainContextCache>();
        return Outcome(await App().ActivateThought(brainId, thoughtId, brainContextCache));
    }
}
