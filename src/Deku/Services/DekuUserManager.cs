namespace Deku.Services;

/// <summary>The desktop's user manager: the local user is signed out, so brains are not synced.</summary>
public class DekuUserManager
{
    public bool AllowSync => false;
}
