/*
 * Holds the settings LicenseManager hands to the KeyAuth api object and to the registry-backed
 * license store.
 */
using System;

namespace Licensing
{
    public class LicenseConfig
    {
        public string AppName { get; set; }
        public string OwnerId { get; set; }
        public string Version { get; set; }
        public string RegistryPath { get; set; }
        public string EncryptionSecret { get; set; }
    }
}
