using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Deku.Services.Platform;
using Microsoft.AspNetCore.Http;
using TheBrain.Cloud.Core;
using TheBrain.Cloud.Core.Model;
using TheBrain.Core.Model;
using TheBrain.Core.Model.Api;
using TheBrain.Core.Model.Transient;
using TheBrain.Core.Response;
using TheBrain.Client.Model;
using Endpoint = TheBrain.Cloud.Core.Endpoint;

namespace Norvanex.Services;

/// <summary>
/// No-op INotificationManagerService for servers/tests that run without a platform
/// notification backend.
/// </summary>
public class NullNotificationManagerService : INotificationManagerService
{
    /// <summary>
    /// Permission and enabled checks always answer false, and scheduling reports false so callers
    /// see that no reminder was created. Cancel, update and initialize finish without doing
    /// anything.
    /// </summary>
    public Task<bool> RequestNotificationPermissionAsync() => Task.FromResult(false);
    public Task<bool> AreNotificationsEnabledAsync() => Task.FromResult(false);
    public Task<bool> ScheduleReminderAsync(CalendarEvent calendarEvent, string brainName) => Task.FromResult(false);
    public Task CancelReminderAsync(Guid eventId) => Task.CompletedTask;
    public Task CancelAllRemindersAsync() => Task.CompletedTask;
    public Task UpdateReminderAsync(CalendarEvent calendarEvent, string brainName) => Task.CompletedTask;
    public Task InitializeAsync() => Task.CompletedTask;
}

/// <summary>
/// No-op, local-only IUserManager. User lookups by id answer with the single local
/// user; every other operation reports "Not supported in local mode" or does nothing.
/// </summary>
public class NullUserManager : IUserManager
{
    /// <summary>
    /// This is a fixed constant. SetEndpointAsync ignores its argument, so it never changes.
    /// </summary>
    public Guid EndpointId => Endpoint.ENDPOINT_DEAULT_CLOUD;

    /// <summary>
    /// Local users count as verified without any check, and VerifyUserAsync below always reports
    /// success to match.
    /// </summary>
    public bool AutoVerifyUsers => true;

    public Task InitializeAsync() => Task.CompletedTask;

    public Task SetEndpointAsync(Guid endpointId) => Task.CompletedTask;

    /// <summary>
    /// Only LOCAL_USER_ID matches. A new instance is built on every call, so changes made to the
    /// returned user are not kept. ServicesExpiry is DateTime.MaxValue, so the local user never
    /// expires.
    /// </summary>
    public CommonUser? GetUserById(Guid userId) => userId == Account.LOCAL_USER_ID
        ? new CommonUser
        {
            Id = Account.LOCAL_USER_ID,
            EmailAddress = "local@localhost",
            Username = "local",
            FirstName = "Local",
            LastName = "User",
            UserType = UserType.User,
            AccountType = AccountType.Local,
            IsVerified = true,
            IsEnabled = true,
            IsNamed = true,
            ServicesExpiry = DateTime.MaxValue,
        }
        : null;

    public Task<CommonUser?> GetUserByIdAsync(Guid userId) => Task.FromResult(GetUserById(userId));

    /// <summary>
    /// Email and username lookups return null even for "local@localhost". The local user can only
    /// be found by id.
    /// </summary>
    public CommonUser? GetUserByEmailAddress(string emailAddress) => null;

    public CommonUser? GetUserByEmailOrUsername(string emailOrUsername) => null;

    /// <summary>
    /// The null-forgiving operator holds because GetUserById never returns null for LOCAL_USER_ID.
    /// The list always has exactly one entry.
    /// </summary>
    public List<CommonUser> GetAllUsers() => new() { GetUserById(Account.LOCAL_USER_ID)! };

    /// <summary>
    /// The local user has no organization, groups or other users, so these lookups return empty
    /// lists or null.
    /// </summary>
    public List<CommonUser> GetUsersByOrganizationId(Guid? organizationId) => new();

    public List<CommonUser> FindUsers(IQueryCollection query) => new();

    public List<TheBrain.Cloud.Core.Model.Group> GetGroupsByOrganizationId(Guid? organizationId) => new();

    public TheBrain.Cloud.Core.Model.Group? GetGroupById(Guid groupId) => null;

    public List<Guid> GetGroupIdsByUserId(Guid userId) => new();

    public bool ShouldSendAccessGrantedEmail(string emailAddress) => false;

    /// <summary>
    /// Reports true even though nothing is updated. The license string is always empty.
    /// </summary>
    public bool UpdateLicenseInfo(Guid userId) => true;

    public string GenerateLicenseString(Guid userId, string machineSignature) => "";

    /// <summary>
    /// Unsupported operations return an error response and do not throw, so callers must check the
    /// response.
    /// </summary>
    public GenericResponse<FullAccountInfo> GetFullAccountInfo(Guid userId, string machineSignature)
        => Response<GenericResponse<FullAccountInfo>>.CreateError("Not supported in local mode");

    public Task<AccountInfoResponse> GetAccountInfoAsync(Guid userId)
        => Task.FromResult(Response<AccountInfoResponse>.CreateError("Not supported in local mode"));

    public Task RefreshAccountInfoFromServerAsync(Guid userId, bool notifyOfLicenseChange) => Task.CompletedTask;

    public Task<LoginResponse> AuthenticateAsync(UserSession userSession, string usernameOrEmailAddress, string password, string signature, IPAddress userHostAddress, AuthenticationSourceType authenticationSource)
        => Task.FromResult(Response<LoginResponse>.CreateError("Authentication not supported in local mode"));

    public Task<LoginResponse> AuthenticateExternalLoginAsync(FullAccountInfo accountInfo, Guid authenticationTokenId)
        => Task.FromResult(Response<LoginResponse>.CreateError("External authentication not supported in local mode"));

    public Task<BasicResponse> VerifyTwoFactorAuthCodeAsync(Guid userId, string code)
        => Task.FromResult(Response<BasicResponse>.CreateError("2FA not supported in local mode"));

    public Task<StringResponse> CreateAccountAsync(string source, IPAddress ipAddress, IHeaderDictionary headers, string email, string password, string firstName, string lastName, string username, bool? newsletter, bool? teamBrainInterest, Invitation? invitation, string? startingGroup, Guid? machineSignature, AccountAttributionInfo? attribution = null)
        => Task.FromResult(Response<StringResponse>.CreateError("Account creation not supported in local mode"));

    public Task<StringResponse> CreateExternalAccountAsync(string email, string firstName, string lastName, bool emailVerified = true, AccountAttributionInfo? attribution = null)
        => Task.FromResult(Response<StringResponse>.CreateError("External account creation not supported in local mode"));

    public void HandleSuccessfulLogin(Guid userId) { }

    public Task<GenericResponse<bool>> DeleteAccountAsync(Guid userId)
        => Task.FromResult(Response<GenericResponse<bool>>.CreateError("Account deletion not supported in local mode"));

    public Task<BasicResponse> ResendActivationEmailByUserIdAsync(Guid userId, bool useSmtpAlt)
        => Task.FromResult(Response<BasicResponse>.CreateError("Not supported in local mode"));

    public Task<BasicResponse> ResendActivationEmailByUsernameOrEmailAddressAsync(string usernameOrEmailAddress)
        => Task.FromResult(Response<BasicResponse>.CreateError("Not supported in local mode"));

    public Task<BasicResponse> SendVerificationLinkForEmailAddressChangeAsync(Guid userId, string newEmailAddress)
        => Task.FromResult(Response<BasicResponse>.CreateError("Not supported in local mode"));

    public Task<bool> VerifyUserAsync(VerificationCode verificationCode)
        => Task.FromResult(true);

    /// <summary>
    /// Profile, organization and role updates are discarded, so GetUserById keeps returning the
    /// fixed values.
    /// </summary>
    public void UpdateUser(Guid userId, string firstName, string lastName, string username)
    {
    }

    public Task SetUserNotesAsync(Guid userId, string notes) => Task.CompletedTask;

    public Task<BasicResponse> AdminUpdateUserAsync(Guid userId, string firstName, string lastName, string username, string emailAddress, UserType userType, AccountType accountType, bool isNamed, bool isEnabled)
        => Task.FromResult(Response<BasicResponse>.CreateError("Not supported in local mode"));

    public void SetUserOrganizationId(Guid userId, Guid? organizationId, OrganizationRole? organizationRole = null)
    {
    }

    public void SetUserOrganizationRole(Guid userId, OrganizationRole organizationRole)
    {
    }

    /// <summary>
    /// This one reports success with a null payload, so granting access never shows up as a failure
    /// in local mode.
    /// </summary>
    public Task<BasicResponse> ProcessNewAccessGrantedAsync(Guid brainId, string brainName, string invitorName, string inviteeEmailAddress)
        => Task.FromResult(BasicResponse.CreateSuccess((Hashtable)null!));

    public Task<BasicResponse> SendPasswordResetEmailAsync(string usernameOrEmailAddress, bool useSmtpAlt)
        => Task.FromResult(Response<BasicResponse>.CreateError("Not supported in local mode"));

    public BasicResponse SendTwoFactorAuthEnabledEmail(string emailAddress)
        => Response<BasicResponse>.CreateError("Not supported in local mode");

    public BasicResponse SendTwoFactorAuthDisabledEmail(string emailAddress)
        => Response<BasicResponse>.CreateError("Not supported in local mode");

    public BasicResponse SendTwoFactorAuthUpdatedEmail(string emailAddress)
        => Response<BasicResponse>.CreateError("Not supported in local mode");

    /// <summary>
    /// The password and the two-factor secret are discarded without being stored.
    /// </summary>
    public void SetUserPassword(Guid userId, string clearTextPassword)
    {
    }

    public void SetUserTwoFactorAuthSecret(Guid userId, string clearTextSecret)
    {
    }

    public Task SetUserAuthenticatedAsync(Guid userId, bool isAuthenticated) => Task.CompletedTask;

    public Task<GenericResponse<CommonUser>> AdminCreateAccountAsync(Guid userId, string firstName, string lastName, string username, string emailAddress, UserType userType, AccountType accountType, bool isNamed, bool isEnabled, Guid fromUserId)
        => Task.FromResult(Response<GenericResponse<CommonUser>>.CreateError("Not supported in local mode"));

    /// <summary>
    /// Reports zero users processed and a single error entry instead of throwing.
    /// </summary>
    public Task<(int processedCount, List<string> errors)> ImportUsersAsync(Guid clientId, Guid userId, Guid jobId, string csvPath, Action<string> updateNotification, Action<string, int> updateNotification2) => Task.FromResult<(int, List<string>)>((0, new List<string> { "Not supported in local mode" }));

    public Task<GenericResponse<TheBrain.Core.Model.Api.AccountStatus>> UpdateAccountStatusAsync(UserSession userSession) => Task.FromResult(Response<GenericResponse<TheBrain.Core.Model.Api.AccountStatus>>.CreateError("Not supported in local mode"));
}
