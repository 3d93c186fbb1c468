namespace VulcanShared.Controls;

public enum BrainStatus
{
    Local,
    Remote,
    Cloud,
    Hosting,
    SingleUser
}
