using Microsoft.AspNetCore.Components;

namespace Deku.Services.Controls;

/// <summary>Keeps a sign-in-only channel on the sign-in pages: while the gate holds, any other route goes to /login.</summary>
public class ChannelSignInGuard : ComponentBase, IDisposable
{
    private static readonly string[] SignInRoutes = { "login", "forgot-password", "create-account", "signup", "loading", "window", "lightweight", "close" };

    [Inject] private ChannelSignInGate Gate { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

    protected override void OnInitialized()
    {
        NavigationManager.LocationChanged += OnLocationChanged;
        Gate.Released += OnReleased;
        Enforce();
    }

    private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e) => Enforce();

    private void OnReleased() => _ = InvokeAsync(StateHasChanged);

    private void Enforce()
    {
        if (!Gate.IsSignInOnly) return;
        var path = NavigationManager.ToBaseRelativePath(NavigationManager.Uri).Split('?', '#')[0].Trim('/');
        if (path.Length > 0 && !SignInRoutes.Contains(path)) NavigationManager.NavigateTo("/login");
    }

    public void Dispose()
    {
        NavigationManager.LocationChanged -= OnLocationChanged;
        Gate.Released -= OnReleased;
    }
}
