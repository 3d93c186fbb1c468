namespace VulcanShared.Pages;

/// <summary>The page a container shows (brains list, welcome page, brain page): what commands act on.</summary>
public interface IPageContext
{
}
