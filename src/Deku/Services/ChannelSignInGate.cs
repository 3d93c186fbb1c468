namespace Deku.Services;

/// <summary>
/// Holds a session whose update channel needs a sign-in to "sign-in only": until an account
/// signs in, only account, help and quit commands run. Released is raised when it opens.
/// </summary>
public class ChannelSignInGate
{
    private bool _isSignInOnly;

    public event Action? Released;

    public bool IsSignInOnly
    {
        get => _isSignInOnly;
        set
        {
            var released = _isSignInOnly && !value;
            _isSignInOnly = value;
            if (released)
                Released?.Invoke();
        }
    }

    public bool IsCommandAllowed(string commandId) => !_isSignInOnly
        || commandId.StartsWith("Account.", StringComparison.Ordinal)
        || commandId.StartsWith("MainMenu.Help.", StringComparison.Ordinal)
        || commandId == "MainMenu.File.Exit";
}
