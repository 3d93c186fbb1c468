namespace TheBrain.Core.Model.Api;

/// <summary>A user's role on the server.</summary>
public enum UserType { User, Admin }

/// <summary>What kind of account a user has; Local is the signed-out local user's.</summary>
public enum AccountType { Local, Free, Pro }

/// <summary>A user's role in an organization.</summary>
public enum OrganizationRole { Member, Admin }

/// <summary>Where a sign-in came from.</summary>
public enum AuthenticationSourceType { App, Web }
