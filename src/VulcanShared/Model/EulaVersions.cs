namespace VulcanShared.Model;

/// <summary>The licence agreement's versions: the notification that says it changed keeps one id.</summary>
public static class EulaVersions
{
    /// <summary>The version of the agreement this build ships (it was updated once); a user who accepted an older one is told and asked again.</summary>
    public const int Current = 2;

    public static readonly Guid UpdatedNotificationId = new("5b0f6b36-6f0e-4d0b-9a57-2f1c8e0f7a11");
}
