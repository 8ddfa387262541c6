using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using KeyAuth;
using Licensing;
using Licensing.Model;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Xunit;

namespace RenreBex.Tests
{
    /// <summary>
    /// The login path as the program joins it (LicenseManager → KeyAuthLicenseClient → api →
    /// KeyAuthTransport), with a handler of the test's own standing in for the licence server; it only
    /// ever refuses. The cache runs on a registry path of the test's own, removed afterwards.
    /// </summary>
    public sealed class LicensingTests : IDisposable
    {
        private const string Key = "TEST-KEY-0001";
        private const string Owner = "TEST-OWNER-0001";
        /// <summary>
        /// A fresh key each run; the transport gets its public key in hex, so only replies signed
        /// here verify.
        /// </summary>
        private static readonly Ed25519PrivateKeyParameters ServerKey = new Ed25519PrivateKeyParameters(new SecureRandom());
        private static readonly string ServerPublicKey = Hex.ToHexString(ServerKey.GeneratePublicKey().GetEncoded());

        /// <summary>
        /// Persist is static, so the previous one is kept here and restored in Dispose.
        /// </summary>
        private readonly Func<string, bool> _persist = LicenseDiagnostics.Persist;
        private readonly List<string> _logged = new List<string>();
        /// <summary>
        /// A registry path unique to each instance, so tests never read each other's cached
        /// licence.
        /// </summary>
        private readonly LicenseConfig _config = new LicenseConfig
        {
            AppName = "RenreBex", OwnerId = Owner, Version = "1.0", EncryptionSecret = "test-secret",
            RegistryPath = @"Software\RenreBexTests-" + Guid.NewGuid().ToString("N")
        };

        /// <summary>
        /// Logged failures are collected in _logged instead of being persisted.
        /// </summary>
        public LicensingTests() => LicenseDiagnostics.Persist = text => { _logged.Add(text); return true; };

        public void Dispose()
        {
            LicenseDiagnostics.Persist = _persist;
            // false: no exception when the test never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(_config.RegistryPath, false);
        }

        /// <summary>
        /// Each server message maps to a failure code; the last one also checks that the owner id
        /// is kept out of the reason.
        /// </summary>
        [Theory]
        [InlineData("invalidver", LicenseFailureCode.VersionMismatch)]
        [InlineData("HWID doesn't match, invalid key", LicenseFailureCode.AccountMismatch)]
        [InlineData("Invalid license key", LicenseFailureCode.InvalidKey)]
        [InlineData("Session not found", LicenseFailureCode.Session)]
        [InlineData("Subscription expired", LicenseFailureCode.Expired)]
        [InlineData("No application of " + Owner, LicenseFailureCode.Rejected)]
        public async Task Server_refusal_fails_login_with_its_code(string message, LicenseFailureCode code)
        {
            // The refusal is properly signed, so the code comes from its message and not from the
            // signature check.
            var error = await Login(() => Signed("{\"success\":false,\"message\":\"" + message + "\"}"));

            Assert.Equal(code, error.Code);
            Assert.NotNull(error.ServerReason);
            Assert.DoesNotContain(Owner, error.ServerReason);
        }

        [Fact]
        public async Task Licence_request_refusal_hides_the_key_in_its_reason()
        {
            // The client alone, so the key passed to ActivateAsync can be compared with the reason
            // it gives back.
            var client = new KeyAuthLicenseClient(new api(_config.AppName, _config.OwnerId, _config.Version,
                new KeyAuthTransport(new Server(() => Signed("{\"success\":false,\"message\":\"Invalid license key " + Key + "\"}")), ServerPublicKey)));

            var error = await Assert.ThrowsAsync<LicenseException>(() => client.ActivateAsync(Key));

            Assert.Equal(LicenseFailureCode.InvalidKey, error.Code);
            // The server echoes the key in its message; the reason must not carry it.
            Assert.DoesNotContain(Key, error.ServerReason);
        }

        /// <summary>
        /// HTTP statuses map to their own codes; on 200 an unsigned reply or one signed by another
        /// key fails the signature check.
        /// </summary>
        [Theory]
        [InlineData(401, "server", LicenseFailureCode.AccessDenied)]
        [InlineData(407, "server", LicenseFailureCode.ProxyAuthentication)]
        [InlineData(429, "server", LicenseFailureCode.RateLimit)]
        [InlineData(503, "server", LicenseFailureCode.ServiceUnavailable)]
        [InlineData(302, "server", LicenseFailureCode.Redirect)]
        [InlineData(404, "server", LicenseFailureCode.HttpResponse)]
        [InlineData(200, "nobody", LicenseFailureCode.UnsignedResponse)]
        [InlineData(200, "other", LicenseFailureCode.InvalidSignature)]
        public async Task Transport_refusal_fails_login_with_its_code(int status, string signer, LicenseFailureCode code)
        {
            var otherKey = new Ed25519PrivateKeyParameters(new SecureRandom());
            var error = await Login(() =>
            {
                var response = signer == "nobody"
                    ? new HttpResponseMessage { Content = new StringContent("{\"success\":true}") }
                    : Signed("{\"success\":true,\"sessionid\":\"s1\"}", signer == "other" ? otherKey : ServerKey);
                // The status is set after signing; the signature covers only the timestamp and the
                // body.
                response.StatusCode = (HttpStatusCode)status;
                return response;
            });

            Assert.Equal(code, error.Code);
            Assert.Equal(status, error.HttpStatus);
            // Every case fails at the first request, init.
            Assert.Equal("init", error.Operation);
        }

        /// <summary>
        /// A reply signed 300 s away is still accepted; 301 s either side is refused as a clock
        /// failure.
        /// </summary>
        [Theory]
        [InlineData("", 0, null)]
        [InlineData("", 300, null)]
        [InlineData("", 301, LicenseFailureCode.Clock)]
        [InlineData("", -301, LicenseFailureCode.Clock)]
        [InlineData("unsigned", 0, LicenseFailureCode.UnsignedResponse)]
        [InlineData("body", 0, LicenseFailureCode.InvalidSignature)]
        [InlineData("timestamp", 0, LicenseFailureCode.InvalidSignature)]
        [InlineData("malformed", 0, LicenseFailureCode.InvalidSignature)]
        public void VerifyResponse_accepts_only_a_fresh_reply_signed_by_the_key(string tamper, int skew, LicenseFailureCode? code)
        {
            // now is cut to whole seconds, so the time returned equals now.AddSeconds(−skew)
            // exactly.
            var now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()).UtcDateTime;
            long signedAt = new DateTimeOffset(now).ToUnixTimeSeconds() - skew;
            byte[] body = Encoding.UTF8.GetBytes("{\"success\":false,\"message\":\"refused\"}");
            var headers = new WebHeaderCollection();
            foreach (var header in SignatureHeaders(body, signedAt, ServerKey)) headers[header.Key] = header.Value;
            if (tamper == "unsigned") headers.Remove("x-signature-ed25519");
            // One bit of the body changed: the signed bytes no longer match.
            if (tamper == "body") body[body.Length - 2] ^= 1;
            // One second off is still inside the clock window, so the failure comes from the
            // signature over the timestamp text.
            if (tamper == "timestamp") headers["x-signature-timestamp"] = (signedAt + 1).ToString();
            // 128 characters is the hex length of a 64-byte Ed25519 signature, but 'z' is not a
            // hex digit.
            if (tamper == "malformed") headers["x-signature-ed25519"] = new string('z', 128);

            DateTime? Verify() => KeyAuthTransport.VerifyResponse(body, headers, "license", ServerPublicKey, now);

            // An accepted reply gives back the time it was signed.
            if (code == null)
                Assert.Equal(now.AddSeconds(-skew), Verify());
            else
                Assert.Equal(code, Assert.Throws<LicenseException>(() => Verify()).Code);
        }

        [Theory]
        [InlineData("nothing", null)]
        [InlineData("expired", LicenseFailureCode.CacheExpired)]
        [InlineData("garbage", LicenseFailureCode.CacheProtection)]
        [InlineData("not json", LicenseFailureCode.CacheRead)]
        public void Cached_licence_loads_only_when_stored_valid_and_unexpired(string stored, LicenseFailureCode? code)
        {
            var store = new RegistryLicenseStore(_config);
            // "nothing" leaves the store empty: no licence and no failure.
            if (stored == "expired")
                store.Save(new LicenseInfo { IsValid = true, LicenseKey = Key, ExpiresAt = DateTime.UtcNow.AddDays(-1) });
            // "garbage" is not encrypted at all; "not json" decrypts but does not parse.
            if (stored == "garbage" || stored == "not json")
            {
                using var key = Registry.CurrentUser.CreateSubKey(_config.RegistryPath);
                key.SetValue("LicenseData", stored == "garbage" ? "not a licence" : LicenseCrypto.Encrypt("{not json", _config.EncryptionSecret));
            }
            // The server throws if called: loading from the cache must never make a request.
            var manager = Manager(() => throw new InvalidOperationException("no request is expected"));

            // Loaded twice to see that a repeated failure is not logged again.
            Assert.Null(manager.TryLoadCachedLicense());
            Assert.Null(manager.TryLoadCachedLicense());

            Assert.Null(manager.CurrentLicense);
            Assert.Equal(code, manager.LastCacheFailure?.Code);
            // The same failure twice is logged once.
            Assert.Equal(code == null ? 0 : 1, _logged.Count);
        }

        /// <summary>The services LicenseManager(config) joins, with the test's handler and key in the transport.</summary>
        private LicenseManager Manager(Func<HttpResponseMessage> answer) => new LicenseManager(
            new KeyAuthLicenseClient(new api(_config.AppName, _config.OwnerId, _config.Version,
                new KeyAuthTransport(new Server(answer), ServerPublicKey))),
            new RegistryLicenseStore(_config));

        private async Task<LicenseException> Login(Func<HttpResponseMessage> answer)
        {
            var manager = Manager(answer);
            var error = await Assert.ThrowsAsync<LicenseException>(() => manager.LoginAsync(Key));

            Assert.Null(manager.CurrentLicense);
            // A failed login leaves nothing in the cache.
            Assert.Null(new RegistryLicenseStore(_config).Load());
            return error;
        }

        private static HttpResponseMessage Signed(string body, Ed25519PrivateKeyParameters key = null)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) };
            // Signed at the current time, inside the clock window.
            foreach (var header in SignatureHeaders(Encoding.UTF8.GetBytes(body), DateTimeOffset.UtcNow.ToUnixTimeSeconds(), key ?? ServerKey))
                response.Headers.Add(header.Key, header.Value);
            return response;
        }

        /// <summary>The server's signature: Ed25519 over the timestamp text's UTF-8 bytes followed by the body.</summary>
        private static Dictionary<string, string> SignatureHeaders(byte[] body, long unixSeconds, Ed25519PrivateKeyParameters key)
        {
            // The signed message is the timestamp's decimal text followed by the body bytes, the
            // order VerifyResponse is checked against above.
            byte[] message = Encoding.UTF8.GetBytes(unixSeconds.ToString()).Concat(body).ToArray();
            var signer = new Ed25519Signer();
            signer.Init(true, key);
            signer.BlockUpdate(message, 0, message.Length);
            return new Dictionary<string, string>
            {
                ["x-signature-ed25519"] = Hex.ToHexString(signer.GenerateSignature()),
                ["x-signature-timestamp"] = unixSeconds.ToString()
            };
        }

        /// <summary>The licence server's stand-in: gives the test's answer to any request.</summary>
        private sealed class Server : HttpMessageHandler
        {
            private readonly Func<HttpResponseMessage> _answer;

            public Server(Func<HttpResponseMessage> answer) => _answer = answer;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                => Task.FromResult(_answer());
        }
    }
}
