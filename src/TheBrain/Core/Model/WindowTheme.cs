namespace TheBrain.Core.Model;

/// <summary>How the app's windows are coloured.</summary>
public enum WindowTheme { Default, System, Light, Dark, Brain, HostTheme }
