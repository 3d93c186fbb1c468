using System.Text.Json;
using TheBrain.Client;
using TheBrain.Core.Model;
using TheBrain.Sys.Logging;
using VulcanShared.Model;

namespace VulcanShared.Services;

/// <summary>
/// Carries out E2E and App Control requests: brain data through the brain store, UI actions as "e2e:*"
/// circuit messages that the active tab of each window handles and answers with SignalCompleted/SignalError.
/// </summary>
public class E2ETestService : IE2ETestService
{
    private const string CompletedMessage = "e2e:completed";
    private const string ErrorMessage = "e2e:error";
    private static readonly TimeSpan UiTimeout = TimeSpan.FromSeconds(15);
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Services.E2ETestService");

    private readonly ICircuitMessageBus _messageBus;
    private readonly BrainStore _brainStore;
    private readonly ShortUseBrainContextCache _brainContextCache;
    private readonly VulcanClientInfo _clientInfo;
    private readonly IAppStateManager _appStateManager;
    private readonly AccountSwitchService _accountSwitchService;
    private readonly Norvanex.Services.ElectronWindowManager _windowManager;

    public E2ETestService(ICircuitMessageBus messageBus, BrainStore brainStore, ShortUseBrainContextCache brainContextCache,
        VulcanClientInfo clientInfo, IAppStateManager appStateManager, AccountSwitchService accountSwitchService,
        Norvanex.Services.ElectronWindowManager windowManager)
    {
        _windowManager = windowManager;
        _accountSwitchService = accountSwitchService;
        _messageBus = messageBus;
        _brainStore = brainStore;
        _brainContextCache = brainContextCache;
        _clientInfo = clientInfo;
        _appStateManager = appStateManager;
    }

    public static void SignalCompleted(ICircuitMessageBus messageBus, string correlationId)
        => messageBus.Publish(CompletedMessage, JsonSerializer.Serialize(new { correlationId }), 0, CircuitMessageSource.Server);

    public static void SignalError(ICircuitMessageBus messageBus, string correlationId, string error)
        => messageBus.Publish(ErrorMessage, JsonSerializer.Serialize(new { correlationId, error }), 0, CircuitMessageSource.Server);

    // Signs in as the sign-in page does; the focused main window (else the first) keeps the account's layout.
    public async Task<(bool Success, string? Error)> LoginAsync(string username, string password)
    {
        var keptWindowId = (await Norvanex.Services.ElectronWindowManager.GetFocusedWindowAsync())?.Id ?? 0;
        var (success, error, _) = await _accountSwitchService.SignInAsync(username, password, keptWindowId);
        return (success, error);
    }

    public async Task<Guid> CreateBrainAsync(string name)
    {
        var brainId = await _brainStore.CreateBrainAsync(_clientInfo.UserId, name);
        _appStateManager.SetLastCreatedBrain(brainId);
        return brainId;
    }

    public Task<Guid> ImportBrainArchiveAsync(string path) => _brainStore.ImportBrainArchiveAsync(_clientInfo.UserId, path);

    public async Task DeleteBrainAsync(Guid brainId)
    {
        await _brainStore.DeleteBrainAsync(_clientInfo.UserId, brainId);
        _brainContextCache.FlushCache();
    }

    private async Task<BrainContext> OpenAsync(Guid brainId)
        => await _brainContextCache.TryGetBrainContextAsync(brainId, _clientInfo.UserId)
           ?? throw new ArgumentException($"There is no brain {brainId}.");

    public async Task<Guid> CreateThoughtAsync(Guid brainId, string name, Guid sourceThoughtId, LinkRelation relation)
        => await (await OpenAsync(brainId)).CreateThoughtAsync(name, sourceThoughtId, relation);

    public async Task<List<BrainSearchResult>> SearchInBrainAsync(Guid brainId, string query)
        => await (await OpenAsync(brainId)).SearchAsync(query);

    public async Task AppendToNoteAsync(Guid brainId, Guid thoughtId, string markdown)
        => await (await OpenAsync(brainId)).AppendToNoteAsync(thoughtId, markdown);

    public async Task<string> GetNoteMarkdownAsync(Guid brainId, Guid thoughtId)
        => await (await OpenAsync(brainId)).GetNoteMarkdownAsync(thoughtId);

    public async Task<Guid> WriteCollectionAsync(Guid brainId, Guid collectionId, string? name, string json)
        => await (await OpenAsync(brainId)).WriteCollectionAsync(collectionId, name, json);

    public async Task WriteCollectionOverrideAsync(Guid brainId, Guid collectionId, string json)
        => await (await OpenAsync(brainId)).WriteCollectionOverrideAsync(collectionId, json);

    public async Task OpenBrainAsync(Guid brainId)
    {
        await OpenAsync(brainId);
        await SendToWindowsAsync("e2e:open-brain", new() { ["brainId"] = brainId });
    }

    public Task CloseBrainTabAsync(Guid brainId)
    {
        var tab = _appStateManager.GetAppState().Tabs.FirstOrDefault(t => t.BrainId == brainId)
                  ?? throw new ArgumentException($"No open tab found for brain {brainId}");
        return SendToWindowsAsync("e2e:close-tab", new() { ["tabId"] = tab.Id });
    }

    public async Task ActivateThoughtAsync(Guid brainId, Guid thoughtId)
    {
        var brain = await OpenAsync(brainId);
        if ((await brain.GetThoughtAsync(thoughtId, false)).Thought == null)
            throw new ArgumentException($"There is no thought {thoughtId} in this brain.");
        // The brain's own tab acts, made active in whichever window holds it; with none, the focused window's tab opens the brain.
        if (_windowManager.GetAllWindowTabManagers().Values.FirstOrDefault(m => m.FindTabWithBrain(brainId) != null) is { } holder)
        {
            ElectronNET.API.Electron.WindowManager.BrowserWindows.First(w => w.Id == holder.WindowId).Focus();
            await holder.ActivateTabAsync(holder.FindTabWithBrain(brainId));
        }
        await SendToWindowsAsync("e2e:activate-thought", new() { ["brainId"] = brainId, ["thoughtId"] = thoughtId });
    }

    public Task ExecuteBrainBoxCommandAsync() => SendToWindowsAsync("e2e:execute-brainbox", new());

    /// <summary>Asks the windows' active tabs to act and waits for the first answer.</summary>
    private async Task SendToWindowsAsync(string messageType, Dictionary<string, object> payload)
    {
        if (_messageBus.SubscriberCount == 0)
            throw new InvalidOperationException($"No window is open to carry out {messageType}.");

        var correlationId = Guid.NewGuid().ToString();
        var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnMessage(object? sender, CircuitMessage message)
        {
            if (message.MessageType is not (CompletedMessage or ErrorMessage) || message.Payload == null)
                return;
            using var doc = JsonDocument.Parse(message.Payload);
            if (doc.RootElement.GetProperty("correlationId").GetString() != correlationId)
                return;
            answer.TrySetResult(message.MessageType == ErrorMessage ? doc.RootElement.GetProperty("error").GetString() ?? messageType + " failed" : null);
        }

        payload["correlationId"] = correlationId;
        _messageBus.OnMessage += OnMessage;
        try
        {
            _messageBus.Publish(messageType, JsonSerializer.Serialize(payload), 0, CircuitMessageSource.E2E);
            var done = await Task.WhenAny(answer.Task, Task.Delay(UiTimeout));
            if (done != answer.Task)
                throw new TimeoutException($"No window carried out {messageType} within {UiTimeout.TotalSeconds}s.");
            if (answer.Task.Result is { } error)
            {
                logger.Warn(LogMessage.Create($"{messageType} failed: {error}"));
                throw new InvalidOperationException(error);
            }
        }
        finally
        {
            _messageBus.OnMessage -= OnMessage;
        }
    }
}
