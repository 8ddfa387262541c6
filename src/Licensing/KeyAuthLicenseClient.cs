/*
 * Adapts the `api` object to ILicenseClient by forwarding initialization and key activation to it.
 * After each call it reads the `api`'s response state and either throws a LicenseException or
 * builds a LicenseInfo from the returned user data. Each failure carries a code derived from the
 * server message and the `api`'s ServerReason.
 */
using System;
using System.Threading.Tasks;
using KeyAuth;
using Licensing.Model;

namespace Licensing
{
    internal sealed class KeyAuthLicenseClient : ILicenseClient
    {
        private readonly api _api;

        internal KeyAuthLicenseClient(api api)
        {
            _api = api;
        }

        public async Task InitializeAsync()
        {
            await _api.init();
            // The result of init is read from the api's state after the await, not from a return
            // value.
            if (!_api.IsInitialized)
            {
                LicenseException failure = LicenseFailures.FromServer(_api.response.message);
                failure.ServerReason = _api.ServerReason;
                throw failure;
            }
        }

        public async Task<LicenseInfo> ActivateAsync(string key)
        {
            await _api.license(key, string.Empty);
            if (!_api.response.success)
            {
                LicenseException failure = LicenseFailures.FromServer(_api.response.message);
                failure.ServerReason = _api.ServerReason;
                // Only a Session-coded failure calls InvalidateSession on the api before the
                // exception propagates.
                if (failure.Code == LicenseFailureCode.Session)
                {
                    _api.InvalidateSession();
                }
                throw failure;
            }

            var data = _api.user_data;
            // Activation counts as failed unless the user data has at least one subscription; null
            // data, a null list or an empty list all give InvalidResponse.
            if (data?.subscriptions == null || data.subscriptions.Count == 0)
            {
                throw new LicenseException(LicenseFailureCode.InvalidResponse);
            }

            // Only the first subscription supplies type and expiry; any others are ignored.
            var subscription = data.subscriptions[0];
            return new LicenseInfo
            {
                LicenseKey = key,
                Type = subscription.subscription,
                CreatedAt = ParseUtc(data.createdate),
                ExpiresAt = ParseUtc(subscription.expiry),
                HWID = data.hwid,
                IP = data.ip,
                IsValid = true
            };
        }

        /// <summary>
        /// Converts a Unix-seconds string to UTC, so "60" gives one minute past the epoch. A null,
        /// non-numeric or out-of-range value becomes InvalidResponse, with the original error kept
        /// as the inner exception.
        /// </summary>
        private static DateTime ParseUtc(string value)
        {
            try
            {
                DateTimeOffset offset = DateTimeOffset.FromUnixTimeSeconds(long.Parse(value));
                return offset.UtcDateTime;
            }
            catch (Exception exception)
            {
                throw new LicenseException(LicenseFailureCode.InvalidResponse, exception);
            }
        }
    }
}
