using Licensing.Model;

namespace Licensing
{
    /// <summary>
    /// Where the activated licence is kept between sessions. Load returns null when nothing is
    /// stored; every failure is a LicenseException with a cache code.
    /// </summary>
    internal interface ILicenseStore
    {
        LicenseInfo Load();
        void Save(LicenseInfo license);
        void Remove();
    }
}
