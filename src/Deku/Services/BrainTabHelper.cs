using System.Web;
using KezaCore;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Sys;
using VulcanShared.Controls;
using VulcanShared.Model;
using VulcanShared.Services;

namespace Deku.Services;

/// <summary>Routes of tabs and what new tabs are made from.</summary>
public static class BrainTabHelper
{
    /// <summary>The loading page, which opens the route once the circuit is ready.</summary>
    public static string GetLoadingPageUrl(string route) =>
        string.IsNullOrEmpty(route) ? "/loading" : "/loading?route=" + Uri.EscapeDataString(route);

    /// <summary>The route a (loading-page or absolute) URL leads to: its path, or its "route" query value.</summary>
    public static string ExtractTargetRoute(string route)
    {
        if (string.IsNullOrEmpty(route)) return route;
        if (Uri.TryCreate(route, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http"))
            route = absolute.PathAndQuery;
        var queryStart = route.IndexOf('?');
        if (queryStart < 0) return route;
        var path = route[..queryStart];
        var target = HttpUtility.ParseQueryString(route[queryStart..])["route"];
        return !string.IsNullOrEmpty(target) && (path == "/loading" || path == "/") ? ExtractTargetRoute(target) : path;
    }

    public static string GetRouteForTab(IBrainTab tab) =>
        tab is Norvanex.Services.ElectronBrainTab electronTab
            ? GetRouteForTab(tab.BrainId, tab.TabState.ActiveThoughtId, tab.UserId, electronTab.IsRemoteBrain, tab.IsBrainBox, electronTab.CustomRoute, tab.TabState.FocusedId)
            : GetRouteForTab(tab.BrainId, tab.TabState.ActiveThoughtId, tab.UserId, false, tab.IsBrainBox, null, tab.TabState.FocusedId);

    /// <summary>The tab's label: the brain's name, or the active thought's name when the setting asks for it and there is one.</summary>
    public static string GetTabLabel(IBrainTab tab, TabLabel tabLabel, IEnumerable<IBrainTab> tabs) =>
        tabLabel == TabLabel.ThoughtName && !string.IsNullOrEmpty(tab.TabState?.ThoughtName) ? tab.TabState.ThoughtName : tab.BrainName;

    public static string GetRouteForTab(Guid brainId, Guid activeThoughtId, Guid userId, bool isRemoteBrain, bool isBrainBox, string customRoute, Guid focusedId)
    {
        if (!string.IsNullOrEmpty(customRoute) && (brainId == Guid.Empty || isBrainBox || !customRoute.StartsWith("/brain/")))
            return customRoute;
        if (brainId == Guid.Empty) return "/brains";
        var route = Utils.GetBrainRoute(brainId, activeThoughtId);
        return focusedId != Guid.Empty && activeThoughtId != Guid.Empty ? $"{route}/focus/{focusedId}" : route;
    }

    public static BrainTabCreateInfo CreateBrainsListTabInfo(Guid userId, ILocalizer localizer) =>
        new() { UserId = userId, BrainName = localizer?["Commands.Account.BrainsList"] ?? "Brains" };

    public static BrainTabCreateInfo CreateBrainTabInfoWithBrainIdOnly(Guid brainId, Guid activeThoughtId, Guid userId, ILocalizer localizer, string customRoute = null) =>
        new() { UserId = userId, BrainId = brainId, ActiveThoughtId = activeThoughtId, CustomRoute = customRoute };

    public static Task<BrainTabCreateInfo> CreateBrainTabInfoAsync(ExtendedBrainInfo brain, Guid activeThoughtId, Guid userId,
        BrainIconManager brainIconManager, BrainProvider brainProvider, Guid clientId, ILocalizer localizer, bool skipAutoIndexOnLoad,
        List<BrainSetting> tabBrainSettingsOverrides, string customRoute = null) =>
        Task.FromResult(new BrainTabCreateInfo
        {
            UserId = userId,
            BrainId = brain?.Id ?? Guid.Empty,
            // No brain and no route of its own: a brains-list tab, named as one; a sign-in tab is named as the login tab is.
            BrainName = brain?.Name ?? (customRoute == null ? CreateBrainsListTabInfo(userId, localizer).BrainName
                : customRoute.StartsWith("/login", StringComparison.OrdinalIgnoreCase) ? localizer?["Commands.Account.Login"] ?? "" : ""),
            BrainIconSrc = brain == null ? "" : brainIconManager.GetBrainThumbnailPath(brain.Id, brain.AccessContext?.UserId ?? userId),
            IsRemoteBrain = brain?.BrainStatus == BrainStatus.Remote,
            ActiveThoughtId = activeThoughtId,
            CustomRoute = customRoute,
            SkipAutoIndexOnLoad = skipAutoIndexOnLoad,
            TabBrainSettingsOverrides = tabBrainSettingsOverrides,
        });
}
