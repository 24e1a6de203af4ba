/*
 * Holds a user's sign-in and license values without allowing changes. The setters are private and
 * assigned only in the constructor, and each Update method returns a new instance with some values
 * replaced, leaving the original as it was.
 */
namespace Eureka.Services;

public class UserCredentials
{
    public UserCredentials(string email, int? companyId, Guid installId, string authToken, DateTime lastLicenseCheck, double? maxDaysOffline)
    {
        Email = email;
        CompanyId = companyId;
        InstallId = installId;
        AuthToken = authToken;
        LastLicenseCheck = lastLicenseCheck;
        MaxDaysOffline = maxDaysOffline;
    }

    public string Email { get; private set; }
    public int? CompanyId { get; private set; }
    public Guid InstallId { get; private set; }
    public string AuthToken { get; private set; }
    public DateTime LastLicenseCheck { get; private set; }
    public double? MaxDaysOffline { get; private set; }

    public UserCredentials UpdateAuthToken(string newAuthToken)
    {
        return new UserCredentials(Email, CompanyId, InstallId, newAuthToken, LastLicenseCheck, MaxDaysOffline);
    }

    /// <summary>
    /// Replaces the check time and the offline allowance together; a null maxDaysOffline is stored
    /// as given.
    /// </summary>
    public UserCredentials UpdateLicenseInfo(DateTime lastLicenseCheck, double? maxDaysOffline)
    {
        return new UserCredentials(Email, CompanyId, InstallId, AuthToken, lastLicenseCheck, maxDaysOffline);
    }
}
