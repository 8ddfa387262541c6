using System.Threading.Tasks;
using Licensing.Model;

namespace Licensing
{
    /// <summary>
    /// The licence service as LicenseManager uses it. Both calls complete or throw
    /// LicenseException; ActivateAsync returns a valid licence whose ExpiresAt is in UTC.
    /// </summary>
    internal interface ILicenseClient
    {
        Task InitializeAsync();
        Task<LicenseInfo> ActivateAsync(string key);
    }
}
