/*
 * Sends form-encoded requests to the licensing endpoint through one HttpClient, one request at a
 * time behind a semaphore. Before returning a response's decoded text, it checks the response's
 * Ed25519 signature and signed timestamp. The certificate callback records TLS errors in a shared
 * field, so a later transport failure can be reported as a certificate problem. Any exception
 * leaving SendAsync becomes or is enriched as a LicenseException. It carries the HTTP status,
 * timing and the server Date header, plus the signature time and clock difference when
 * verification passed. Dispose releases both the client and the semaphore.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using static KeyAuth.encryption;
using static Cryptographic.Ed25519;

namespace Licensing
{
    internal sealed class KeyAuthTransport : IDisposable
    {
        internal const string Endpoint = "https://keyauth.win/api/1.3/";
        /// <summary>
        /// Largest allowed gap in seconds, in either direction, between the signed timestamp and
        /// local UTC at verification; 300 is five minutes.
        /// </summary>
        internal const int ClockToleranceSeconds = 300;
        private const string SigningPublicKey = "5586b4bc69c7a4b487e4563a4cd96afd39140f919bd31cea7d1c6a1e8439422b";

        private readonly HttpClient _client;
        private readonly string _signingPublicKey;
        /// <summary>
        /// Written by the certificate callback and reset at the start of each request; the request
        /// gate keeps one request's errors from being overwritten by another's on this instance.
        /// </summary>
        private SslPolicyErrors _certificateErrors;
        private readonly SemaphoreSlim _requestGate = new SemaphoreSlim(1, 1);

        internal KeyAuthTransport(HttpMessageHandler handler = null, string signingPublicKey = null)
        {
            // A caller may supply a different verification key; null selects the built-in
            // constant.
            _signingPublicKey = signingPublicKey ?? SigningPublicKey;
            // The certificate-recording callback exists only on the default handler; with a
            // supplied handler _certificateErrors stays None, so TLS failures then go through
            // FromException.
            if (handler == null)
            {
                handler = new HttpClientHandler
                {
                    UseProxy = true,
                    DefaultProxyCredentials = CredentialCache.DefaultCredentials,
                    AllowAutoRedirect = false,
                    ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                    {
                        // A missing certificate is recorded as RemoteCertificateNotAvailable even
                        // when the platform reported no other errors.
                        _certificateErrors = certificate == null
                            ? errors | SslPolicyErrors.RemoteCertificateNotAvailable
                            : errors;
                        // Accepts only a present certificate with no policy errors. Redirects are
                        // also off, so a 3xx reply is not followed and fails the success check
                        // below.
                        return errors == SslPolicyErrors.None && certificate != null;
                    }
                };
            }
            _client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(45) };
        }

        internal async Task<string> SendAsync(
            NameValueCollection values,
            Action<string> inspectResponse = null)
        {
            // Awaited before the try, so the finally releases only a slot this call actually
            // acquired.
            await _requestGate.WaitAsync();
            int? responseStatus = null;
            DateTime startedUtc = DateTime.UtcNow;
            var elapsed = System.Diagnostics.Stopwatch.StartNew();
            DateTime? httpDateUtc = null;
            DateTime? verificationUtc = null;
            DateTime? signedTime = null;
            try
            {
                // Cleared so errors recorded during an earlier request are not blamed on this one.
                _certificateErrors = SslPolicyErrors.None;
                // Keys with null values are sent as empty strings rather than dropped.
                IEnumerable<KeyValuePair<string, string>> content = values
                    .AllKeys
                    .Select(key =>
                        new KeyValuePair<string, string>(
                            key,
                            values[key] ?? string.Empty));
                using (var form = new FormUrlEncodedContent(content))
                using (HttpResponseMessage response =
                    await _client.PostAsync(Endpoint, form))
                {
                    // Stored before the success check so the catch can attach the status to any
                    // later failure.
                    responseStatus = (int)response.StatusCode;
                    // The server Date header is kept for diagnostics only; a missing or unparsable
                    // header leaves it null.
                    if (response.Headers.TryGetValues("Date", out var serverDates) &&
                        DateTimeOffset.TryParse(
                            serverDates.FirstOrDefault(),
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal,
                            out DateTimeOffset serverDate))
                    {
                        httpDateUtc = serverDate.UtcDateTime;
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        throw LicenseFailures.FromHttp((int)response.StatusCode);
                    }

                    // The body is kept as raw bytes because the signature covers those bytes; it
                    // is decoded to text only after verification.
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync();

                    var signatureHeaders = new WebHeaderCollection();
                    if (response.Headers.TryGetValues("x-signature-ed25519", out var signatures))
                        signatureHeaders["x-signature-ed25519"] = signatures.FirstOrDefault();
                    if (response.Headers.TryGetValues("x-signature-timestamp", out var timestamps))
                        signatureHeaders["x-signature-timestamp"] = timestamps.FirstOrDefault();

                    // Captured once and passed in, so the clock check and the reported difference
                    // use the same instant.
                    verificationUtc = DateTime.UtcNow;
                    signedTime = VerifyResponse(
                        bytes,
                        signatureHeaders,
                        values["type"],
                        _signingPublicKey,
                        verificationUtc.Value);

                    string responseText;
                    try
                    {
                        // Strict decoder: malformed UTF-8 throws instead of being replaced, and is
                        // reported as InvalidResponse.
                        responseText = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                            .GetString(bytes);
                    }
                    catch (DecoderFallbackException exception)
                    {
                        throw new LicenseException(LicenseFailureCode.InvalidResponse, exception);
                    }

                    // The inspector sees only verified, decoded text; anything it throws goes
                    // through the catch below.
                    inspectResponse?.Invoke(responseText);
                    return responseText;
                }
            }
            catch (Exception exception)
            {
                // An existing LicenseException is kept and only enriched. Other exceptions become
                // Certificate failures when the callback recorded TLS errors, and otherwise go
                // through FromException.
                LicenseException failure = exception as LicenseException;
                if (failure == null)
                {
                    failure = _certificateErrors == SslPolicyErrors.None
                        ? LicenseFailures.FromException(exception)
                        : new LicenseException(LicenseFailureCode.Certificate, exception)
                        {
                            CertificateErrors = _certificateErrors
                        };
                }
                // A status already set on the exception is not overwritten.
                failure.HttpStatus ??= responseStatus;
                // Only init and license get their own label; every other type, including a missing
                // one, shares a single label.
                failure.Operation = values["type"] == "init" ? "init"
                    : values["type"] == "license" ? "license" : "outra";
                failure.RequestStartedUtc = startedUtc;
                failure.RequestFinishedUtc = DateTime.UtcNow;
                failure.RequestDurationMilliseconds = elapsed.ElapsedMilliseconds;
                failure.HttpDateUtc = httpDateUtc;
                // Set only when VerifyResponse returned a time, so the failure came after a passed
                // check, for example during decoding or in the inspector.
                if (signedTime.HasValue)
                {
                    failure.SignatureVerified = true;
                    failure.SignedResponseUtc = signedTime;
                    failure.VerificationUtc = verificationUtc;
                    failure.ClockDifferenceSeconds =
                        (long)(verificationUtc.Value - signedTime.Value).TotalSeconds;
                }
                // Throwing the caught object with a bare throw keeps its original stack trace.
                if (ReferenceEquals(failure, exception))
                    throw;
                throw failure;
            }
            finally
            {
                _requestGate.Release();
            }
        }

        /// <summary>
        /// Returns the signed time, or null for log, file, 2faenable and 2fadisable, which are not
        /// checked. The signed message is the timestamp's UTF-8 bytes followed by the raw body,
        /// checked against the converted public key.
        /// </summary>
        internal static DateTime? VerifyResponse(
            byte[] body,
            WebHeaderCollection headers,
            string operation,
            string publicKey,
            DateTime utcNow)
        {
            if (operation == "log" || operation == "file" || operation == "2faenable" || operation == "2fadisable")
            {
                return null;
            }

            string signature = headers["x-signature-ed25519"];
            string timestamp = headers["x-signature-timestamp"];
            // Either header missing or blank gives UnsignedResponse.
            if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(timestamp))
                throw new LicenseException(LicenseFailureCode.UnsignedResponse);

            try
            {
                byte[] signatureBytes = str_to_byte_arr(signature);
                byte[] timestampBytes = Encoding.UTF8.GetBytes(timestamp);
                byte[] signed = new byte[timestampBytes.Length + body.Length];
                Buffer.BlockCopy(timestampBytes, 0, signed, 0, timestampBytes.Length);
                Buffer.BlockCopy(body, 0, signed, timestampBytes.Length, body.Length);

                if (!CheckValid(signatureBytes, signed, str_to_byte_arr(publicKey)))
                    throw new LicenseException(LicenseFailureCode.InvalidSignature);

                // The timestamp is parsed only after its bytes have passed the signature check.
                if (!long.TryParse(timestamp, out long signedSeconds))
                    throw new LicenseException(LicenseFailureCode.InvalidResponse);

                DateTime signedTime = DateTimeOffset.FromUnixTimeSeconds(signedSeconds).UtcDateTime;
                // Example: if utcNow is 400 seconds before the signed time, the difference is
                // -400, which is beyond 300, so Clock is thrown carrying -400. A 299-second gap in
                // either direction passes.
                if (Math.Abs((utcNow - signedTime).TotalSeconds) > ClockToleranceSeconds)
                    throw new LicenseException(LicenseFailureCode.Clock)
                    {
                        ClockDifferenceSeconds = (long)(utcNow - signedTime).TotalSeconds,
                        VerificationUtc = utcNow,
                        SignedResponseUtc = signedTime,
                        SignatureVerified = true
                    };
                return signedTime;
            }
            catch (LicenseException)
            {
                // Lets the specific codes above pass through unchanged; any other error, such as
                // an unconvertible signature string, becomes InvalidSignature.
                throw;
            }
            catch (Exception exception)
            {
                throw new LicenseException(LicenseFailureCode.InvalidSignature, exception);
            }
        }

        public void Dispose()
        {
            _client.Dispose();
            _requestGate.Dispose();
        }
    }
}
