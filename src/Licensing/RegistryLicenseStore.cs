/*
 * Keeps one encrypted JSON copy of LicenseInfo in a value under the current user's registry key
 * named by the config. Load returns null when nothing is stored. Every failure in Load, Save or
 * Remove surfaces as a LicenseException with a cache-specific code.
 */
using System;
using Licensing.Model;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Licensing
{
    internal sealed class RegistryLicenseStore : ILicenseStore
    {
        private readonly LicenseConfig _config;
        private const string ValueName = "LicenseData";

        internal RegistryLicenseStore(LicenseConfig config)
        {
            _config = config;
        }

        public LicenseInfo Load()
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(_config.RegistryPath);
                // A missing key, a non-string value or an empty string all mean there is no cached
                // license.
                if (key?.GetValue(ValueName) is not string encrypted ||
                    string.IsNullOrEmpty(encrypted))
                {
                    return null;
                }

                string json;
                try
                {
                    // Decryption failures get their own code, CacheProtection, which the
                    // LicenseException catch below keeps separate from CacheRead.
                    json = LicenseCrypto.Decrypt(encrypted, _config.EncryptionSecret);
                }
                catch (Exception exception)
                {
                    throw new LicenseException(LicenseFailureCode.CacheProtection, exception);
                }

                LicenseInfo license = JsonConvert.DeserializeObject<LicenseInfo>(json);
                // Only the kind is changed, not the clock value, so the expiry is treated as UTC;
                // CreatedAt is left as deserialized.
                if (license != null && license.ExpiresAt.Kind != DateTimeKind.Utc)
                {
                    license.ExpiresAt = DateTime.SpecifyKind(license.ExpiresAt, DateTimeKind.Utc);
                }

                return license;
            }
            catch (LicenseException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new LicenseException(LicenseFailureCode.CacheRead, exception);
            }
        }

        public void Save(LicenseInfo license)
        {
            try
            {
                string json = JsonConvert.SerializeObject(license);
                string encrypted = LicenseCrypto.Encrypt(json, _config.EncryptionSecret);

                using RegistryKey key = Registry.CurrentUser.CreateSubKey(_config.RegistryPath);
                if (key == null)
                {
                    throw new InvalidOperationException("Registry unavailable.");
                }

                key.SetValue(
                    ValueName,
                    encrypted,
                    RegistryValueKind.String);

                // Reads the value back to confirm the write; a mismatch is reported as CacheWrite,
                // like any other save error.
                if (!string.Equals(
                    key.GetValue(ValueName) as string,
                    encrypted,
                    StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Registry readback failed.");
                }
            }
            catch (Exception exception)
            {
                throw new LicenseException(LicenseFailureCode.CacheWrite, exception);
            }
        }

        public void Remove()
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(_config.RegistryPath, true);
                // A missing key or value is not an error.
                key?.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            catch (Exception exception)
            {
                throw new LicenseException(LicenseFailureCode.CacheRemove, exception);
            }
        }
    }
}
