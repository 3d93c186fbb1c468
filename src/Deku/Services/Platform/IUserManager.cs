using System.Net;
using Microsoft.AspNetCore.Http;
using TheBrain.Client.Model;
using TheBrain.Cloud.Core;
using TheBrain.Core.Model.Api;
using TheBrain.Core.Model.Transient;
using TheBrain.Core.Response;

namespace Deku.Services.Platform;

/// <summary>The server's user store: accounts, sign-in, verification, organizations and groups.</summary>
public interface IUserManager
{
    Guid EndpointId { get; }
    bool AutoVerifyUsers { get; }
    Task InitializeAsync();
    Task SetEndpointAsync(Guid endpointId);
    CommonUser? GetUserById(Guid userId);
    Task<CommonUser?> GetUserByIdAsync(Guid userId);
    CommonUser? GetUserByEmailAddress(string emailAddress);
    CommonUser? GetUserByEmailOrUsername(string emailOrUsername);
    List<CommonUser> GetAllUsers();
    List<CommonUser> GetUsersByOrganizationId(Guid? organizationId);
    List<CommonUser> FindUsers(IQueryCollection query);
    List<TheBrain.Cloud.Core.Model.Group> GetGroupsByOrganizationId(Guid? organizationId);
    TheBrain.Cloud.Core.Model.Group? GetGroupById(Guid groupId);
    List<Guid> GetGroupIdsByUserId(Guid userId);
    bool ShouldSendAccessGrantedEmail(string emailAddress);
    bool UpdateLicenseInfo(Guid userId);
    string GenerateLicenseString(Guid userId, string machineSignature);
    GenericResponse<FullAccountInfo> GetFullAccountInfo(Guid userId, string machineSignature);
    Task<AccountInfoResponse> GetAccountInfoAsync(Guid userId);
    Task RefreshAccountInfoFromServerAsync(Guid userId, bool notifyOfLicenseChange);
    Task<LoginResponse> AuthenticateAsync(UserSession userSession, string usernameOrEmailAddress, string password, string signature, IPAddress userHostAddress, AuthenticationSourceType authenticationSource);
    Task<LoginResponse> AuthenticateExternalLoginAsync(FullAccountInfo accountInfo, Guid authenticationTokenId);
    Task<BasicResponse> VerifyTwoFactorAuthCodeAsync(Guid userId, string code);
    Task<StringResponse> CreateAccountAsync(string source, IPAddress ipAddress, IHeaderDictionary headers, string email, string password, string firstName, string lastName, string username, bool? newsletter, bool? teamBrainInterest, Invitation? invitation, string? startingGroup, Guid? machineSignature, AccountAttributionInfo? attribution = null);
    Task<StringResponse> CreateExternalAccountAsync(string email, string firstName, string lastName, bool emailVerified = true, AccountAttributionInfo? attribution = null);
    void HandleSuccessfulLogin(Guid userId);
    Task<GenericResponse<bool>> DeleteAccountAsync(Guid userId);
    Task<BasicResponse> ResendActivationEmailByUserIdAsync(Guid userId, bool useSmtpAlt);
    Task<BasicResponse> ResendActivationEmailByUsernameOrEmailAddressAsync(string usernameOrEmailAddress);
    Task<BasicResponse> SendVerificationLinkForEmailAddressChangeAsync(Guid userId, string newEmailAddress);
    Task<bool> VerifyUserAsync(VerificationCode verificationCode);
    void UpdateUser(Guid userId, string firstName, string lastName, string username);
    Task SetUserNotesAsync(Guid userId, string notes);
    Task<BasicResponse> AdminUpdateUserAsync(Guid userId, string firstName, string lastName, string username, string emailAddress, UserType userType, AccountType accountType, bool isNamed, bool isEnabled);
    void SetUserOrganizationId(Guid userId, Guid? organizationId, OrganizationRole? organizationRole = null);
    void SetUserOrganizationRole(Guid userId, OrganizationRole organizationRole);
    Task<BasicResponse> ProcessNewAccessGrantedAsync(Guid brainId, string brainName, string invitorName, string inviteeEmailAddress);
    Task<BasicResponse> SendPasswordResetEmailAsync(string usernameOrEmailAddress, bool useSmtpAlt);
    BasicResponse SendTwoFactorAuthEnabledEmail(string emailAddress);
    BasicResponse SendTwoFactorAuthDisabledEmail(string emailAddress);
    BasicResponse SendTwoFactorAuthUpdatedEmail(string emailAddress);
    void SetUserPassword(Guid userId, string clearTextPassword);
    void SetUserTwoFactorAuthSecret(Guid userId, string clearTextSecret);
    Task SetUserAuthenticatedAsync(Guid userId, bool isAuthenticated);
    Task<GenericResponse<CommonUser>> AdminCreateAccountAsync(Guid userId, string firstName, string lastName, string username, string emailAddress, UserType userType, AccountType accountType, bool isNamed, bool isEnabled, Guid fromUserId);
    Task<(int processedCount, List<string> errors)> ImportUsersAsync(Guid clientId, Guid userId, Guid jobId, string csvPath, Action<string> updateNotification, Action<string, int> updateNotification2);
    Task<GenericResponse<TheBrain.Core.Model.Api.AccountStatus>> UpdateAccountStatusAsync(UserSession userSession);
}
