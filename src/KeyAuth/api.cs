using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using Licensing;
using Newtonsoft.Json;

namespace KeyAuth
{
    /// <summary>
    /// Client of the licence service. Every request goes through KeyAuthTransport, which accepts
    /// only signed replies; a refusal by the server is left in response for the caller to read.
    /// The constructor does no I/O.
    /// </summary>
    public class api
    {
        private readonly string _name;
        private readonly string _ownerid;
        private readonly string _version;
        private readonly KeyAuthTransport _transport;
        private string _sessionid;

        public api(string name, string ownerid, string version)
            : this(name, ownerid, version, new KeyAuthTransport())
        {
        }

        internal api(string name, string ownerid, string version, KeyAuthTransport transport)
        {
            _name = name;
            _ownerid = ownerid;
            _version = version;
            _transport = transport;
        }

        /// <summary>The last reply of the server.</summary>
        public response_structure response { get; private set; } = new response_structure();

        /// <summary>The licence owner's data from the last accepted licence request.</summary>
        public user_data_structure user_data { get; private set; }

        /// <summary>True once init opened a session, until it is invalidated.</summary>
        public bool IsInitialized { get; private set; }

        /// <summary>The last refusal's reason, with request values and personal data hidden, for the diagnostic.</summary>
        internal string ServerReason { get; private set; }

        public async Task init()
        {
            var values = new NameValueCollection
            {
                ["type"] = "init",
                ["ver"] = _version,
                ["hash"] = ExecutableHash(),
                ["name"] = _name,
                ["ownerid"] = _ownerid
            };
            var reply = await Send<init_reply>(values);
            _sessionid = reply.success ? reply.sessionid : null;
            IsInitialized = !string.IsNullOrEmpty(_sessionid);
        }

        public async Task license(string key, string code)
        {
            var values = new NameValueCollection
            {
                ["type"] = "license",
                ["key"] = key,
                ["hwid"] = UserSid(),
                ["sessionid"] = _sessionid,
                ["name"] = _name,
                ["ownerid"] = _ownerid,
                ["code"] = code
            };
            var reply = await Send<license_reply>(values);
            user_data = reply.success ? reply.info : null;
        }

        public void InvalidateSession()
        {
            _sessionid = null;
            IsInitialized = false;
        }

        private async Task<T> Send<T>(NameValueCollection values) where T : response_structure
        {
            string text = await _transport.SendAsync(values);
            T reply;
            try
            {
                reply = JsonConvert.DeserializeObject<T>(text);
            }
            catch (JsonException exception)
            {
                throw new LicenseException(LicenseFailureCode.InvalidResponse, exception);
            }
            if (reply == null)
            {
                throw new LicenseException(LicenseFailureCode.InvalidResponse);
            }
            response = reply;
            ServerReason = reply.success ? null : LicenseDiagnostics.SanitizeServerReason(reply.message, values);
            return reply;
        }

        /// <summary>The Windows user's SID, which the service binds the licence to; none where the platform has no SIDs.</summary>
        private static string UserSid()
        {
            try
            {
                return WindowsIdentity.GetCurrent().User?.Value;
            }
            catch (NotImplementedException)
            {
                return null;
            }
        }

        /// <summary>SHA-256 of the program that hosts the add-in, which the service may check.</summary>
        private static string ExecutableHash()
        {
            try
            {
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(Process.GetCurrentProcess().MainModule.FileName))
                {
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public class response_structure
        {
            public bool success { get; set; }
            public string message { get; set; }
        }

        public class user_data_structure
        {
            public string ip { get; set; }
            public string hwid { get; set; }
            public string createdate { get; set; }
            public List<subscription_structure> subscriptions { get; set; }
        }

        public class subscription_structure
        {
            public string subscription { get; set; }
            public string expiry { get; set; }
        }

        private class init_reply : response_structure
        {
            public string sessionid { get; set; }
        }

        private class license_reply : response_structure
        {
            public user_data_structure info { get; set; }
        }
    }
}
