namespace Deku.Services;

/// <summary>Whether pro features are allowed: only on the licence server's word. No licence server answers here, so they are not.</summary>
public class DekuAllowProProvider
{
    public bool AllowPro => false;
}
