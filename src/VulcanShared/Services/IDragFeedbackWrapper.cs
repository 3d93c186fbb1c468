namespace VulcanShared.Services;

/// <summary>Shows an image under the cursor while something is dragged out of a page.</summary>
public interface IDragFeedbackWrapper
{
}
