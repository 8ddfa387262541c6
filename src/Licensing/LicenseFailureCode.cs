namespace Licensing
{
    /// <summary>
    /// Why a licence operation failed. The name is shown to the user and written to the log, and
    /// LicenseFailures.Describe gives each its support text.
    /// </summary>
    public enum LicenseFailureCode
    {
        Dns,
        ProxyDns,
        ProxyAuthentication,
        Connection,
        Timeout,
        Certificate,
        AccessDenied,
        RateLimit,
        ServiceUnavailable,
        HttpResponse,
        Redirect,
        UnsignedResponse,
        InvalidSignature,
        Clock,
        InvalidResponse,
        Application,
        InvalidKey,
        Expired,
        Banned,
        AccountMismatch,
        VpnBlocked,
        HashMismatch,
        VersionMismatch,
        Session,
        Rejected,
        CacheWrite,
        CacheRead,
        CacheRemove,
        CacheProtection,
        CacheExpired,
        Unexpected
    }
}
