namespace Venus.Model;

/// <summary>Kinds of notification shown in the app's notification list.</summary>
public enum NotificationType { Info, Warning, Error, EulaUpdated }
