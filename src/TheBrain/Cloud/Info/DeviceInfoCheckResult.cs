namespace TheBrain.Cloud.Info;

/// <summary>Result of comparing this computer with the one the account was last used on.</summary>
public enum DeviceInfoCheckResult { Match, Mismatch, Abandoned }
