namespace VulcanShared.Services;

/// <summary>Where the app's logo icon is served: tabs without a brain show it.</summary>
public static class WelreLioLogoIcon
{
    public static string GetAddress(bool isGray, bool isSmall = false) =>
        $"/_content/VulcanShared/images/welrelio-logo{(isGray ? "-gray" : "")}{(isSmall ? "-small" : "")}.svg";
}
