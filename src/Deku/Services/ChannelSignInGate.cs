namespace Deku.Services;

/// <summary>Holds the app to its sign-in commands while the release channel needs a signed-in account.</summary>
public class ChannelSignInGate
{
    private static readonly HashSet<string> SignInCommands = new(StringComparer.OrdinalIgnoreCase) { "Account.SignIn", "Account.CreateAccount", "App.Quit" };

    public bool IsSignInOnly { get; private set; }

    public event Action? Released;

    public void Hold() => IsSignInOnly = true;

    public void Release()
    {
        if (!IsSignInOnly) return;
        IsSignInOnly = false;
        Released?.Invoke();
    }

    public bool IsCommandAllowed(string commandId) => !IsSignInOnly || SignInCommands.Contains(commandId);
}
